/*
 * Adds the Azure blob name and block ID to the base upload response.
 */
using ReplicatorCommon;

namespace AzureReplicatorLogic
{
    public class AzureReplicationItemUploadResponse : BaseReplicationItemUploadResponse
    {
        public string BlobName { get; set; }
        public string BlockId { get; set; }
    }
}
