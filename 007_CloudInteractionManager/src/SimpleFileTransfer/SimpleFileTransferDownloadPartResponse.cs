/*
 * Response type for one downloaded byte-range part. It adds nothing to its base class.
 */
namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferDownloadPartResponse : BaseSimpleFileTransferPartResponse
    {
        public SimpleFileTransferDownloadPartResponse() : base()
        {
        }
    }
}
