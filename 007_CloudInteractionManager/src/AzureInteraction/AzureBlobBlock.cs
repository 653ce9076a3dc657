/*
 * Pairs a block id with the name of the blob it belongs to.
 */
namespace CloudInteractionManager.AzureInteraction
{
    public class AzureBlobBlock
    {
        public string BlockId { get; set; }
        public string BlobName { get; set; }
    }
}
