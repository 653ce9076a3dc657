/*
 * Azure form of an upload-part request, adding the container, blob and block identifiers to the
 * base request's fields.
 */
using CloudInteractionManager.Base;

namespace CloudInteractionManager.AzureInteraction
{
    public class AzureUploadPartRequest : BaseUploadPartRequest
    {
        public string ContainerName { get; set; }
        public string BlockId { get; set; }
        public string BlobName { get; set; }
        public AzureUploadPartRequest() : base()
        {
        }
    }
}
