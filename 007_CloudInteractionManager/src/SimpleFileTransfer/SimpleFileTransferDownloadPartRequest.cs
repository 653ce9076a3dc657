/*
 * Request type for downloading one byte-range part. It adds nothing to its base class.
 */
namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferDownloadPartRequest : BaseSimpleFileTransferPartRequest
    {
        public SimpleFileTransferDownloadPartRequest() : base()
        {
        }
    }
}
