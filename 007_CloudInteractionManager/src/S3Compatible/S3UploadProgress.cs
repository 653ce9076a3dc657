/*
 * Upload progress event data, extended with upload type, chunk size, multipart upload id and part
 * number.
 */
using Common.EventArgs;

namespace CloudInteractionManager.S3Compatible
{
    public class S3UploadProgress: ReplicationItemUploadEventArgs
    {
        public UploadType UploadType { get; set; }
        public long ChunkSize { get; set; }
        public string UploadId { get; set; }
        public long PartNumber { get; set; }
    }
}
