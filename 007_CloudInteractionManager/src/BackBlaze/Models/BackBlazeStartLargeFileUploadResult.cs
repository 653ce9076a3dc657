namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// An unfinished large file, as b2_start_large_file, b2_cancel_large_file and
    /// b2_list_unfinished_large_files describe it. FileId is the id that the part uploads, the
    /// finish and the cancel refer to; UploadTimestamp is milliseconds since 1970 (UTC).
    /// </summary>
    public class BackBlazeStartLargeFileUploadResult
    {
        public string FileId { get; set; }

        public string FileName { get; set; }

        public string BucketId { get; set; }

        public long UploadTimestamp { get; set; }
    }
}
