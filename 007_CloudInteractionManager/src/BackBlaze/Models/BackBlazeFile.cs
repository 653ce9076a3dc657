namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// One file version as b2_list_file_names lists it; b2_delete_file_version answers with only
    /// FileId and FileName filled. Size is the v1 "size" field, in bytes, and UploadTimestamp is
    /// milliseconds since 1970 (UTC).
    /// </summary>
    public class BackBlazeFile
    {
        public string FileId { get; set; }

        public string FileName { get; set; }

        public string ContentSha1 { get; set; }

        public string ContentType { get; set; }

        public long Size { get; set; }

        public long UploadTimestamp { get; set; }
    }
}
