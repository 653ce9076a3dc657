/*
 * Names the bucket and file to download and the byte range of it to request.
 */
namespace CloudInteractionManager.BackBlaze
{
    public class BackBlazeDownloadFileRequest
    {
        public string BucketName { get; set; }

        public string FileName { get; set; }

        public long RangeBytesStart { get; set; }

        public long RangeBytesEnd { get; set; }
    }
}
