/*
 * Progress event data for one Azure block upload, adding the target container and blob, the block
 * identity, the part number, the length and the byte range to the replication upload event
 * arguments.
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
