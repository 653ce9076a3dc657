using Common.EventArgs;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Upload progress of one file. FileId is the large-file id a resumed upload continues (null
    /// for a file sent in one request); ContentLength is the part size in use, which the caller
    /// keeps so that a resumed upload cuts the same parts.
    /// </summary>
    public class BackBlazeUploadProgress : ReplicationItemUploadEventArgs
    {
        public string FileId { get; set; }

        public int PartNumber { get; set; }

        public long ContentLength { get; set; }
    }
}
