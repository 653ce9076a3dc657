/*
 * Carries the container, blob name and byte range for one Azure blob download request.
 */
namespace CloudInteractionManager.AzureInteraction
{
    public class AzureDownloadFileRequest
    {
        public string ContainerName { get; set; }
        public string BlobName { get; set; }
        public long RangeBytesStart { get; set; }
        public long RangeBytesEnd { get; set; }
    }
}
