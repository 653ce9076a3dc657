namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Reply of b2_upload_file and b2_finish_large_file: the stored file version.
    /// </summary>
    public class BackBlazeUploadFileResult
    {
        public string FileId { get; set; }

        public string FileName { get; set; }
    }
}
