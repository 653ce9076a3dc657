/*
 * Describes one part of a large B2 file upload: the target bucket and file, the part number and
 * size, and the byte range of the local file at FilePath to send.
 */
namespace CloudInteractionManager.BackBlaze
{
    public class BackBlazeB2UploadPartRequest
    {
        public string? BucketName { get; set; }

        public string? BucketId { get; set; }

        public string? FileName { get; set; }

        public string? FileId { get; set; }

        public int PartNumber { get; set; }

        public long PartSize { get; set; }

        public long RangeBytesStart { get; set; }

        public long RangeBytesEnd { get; set; }

        public string? FilePath { get; set; }
    }
}
