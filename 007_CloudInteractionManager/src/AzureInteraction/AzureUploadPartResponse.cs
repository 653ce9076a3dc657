/*
 * Adds the Azure blob name and block id to the base upload-part response.
 */
using CloudInteractionManager.Base;

namespace CloudInteractionManager.AzureInteraction
{
    public class AzureUploadPartResponse : BaseUploadPartResponse
    {
        public string BlobName { get; set; }

        public string BlockId { get; set; }
    }
}
