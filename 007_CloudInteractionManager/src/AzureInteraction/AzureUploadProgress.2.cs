/*
 * Extends the replication upload event data with Azure block details: the container and blob, the
 * block's id, name and part number, and its byte range and content length.
 */
using Common.EventArgs;

namespace CloudInteractionManager.AzureInteraction
{
    public class AzureUploadProgress : ReplicationItemUploadEventArgs
    {
        public string BlobName { get; set; }
        public string BlockId { get; set; }
        public string BlockName { get; set; }
        public int PartNumber { get; set; }

        public long ContentLength { get; set; }
        public string ContainerName { get; set; }
        public long BytesRangeStart { get; set; }
        public long BytesRangeEnd { get; set; }
    }
}
