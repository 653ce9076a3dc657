/*
 * Upload-part response that adds nothing beyond its base part response.
 */
namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferUploadPartResponse : BaseSimpleFileTransferPartResponse
    {
        public SimpleFileTransferUploadPartResponse()
        {

        }

    }
}
