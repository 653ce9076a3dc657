/*
 * Request type for uploading one byte-range part. It adds nothing to its base class.
 */
namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferUploadPartRequest : BaseSimpleFileTransferPartRequest
    {
        public SimpleFileTransferUploadPartRequest() : base()
        {
        }
    }
}
