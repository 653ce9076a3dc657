/*
 * Upload response extended with the blob name and block id of an Azure upload.
 */
namespace AzureReplicatorLogic
{
    public class AzureReplicationItemUploadResponse: ReplicatorCommon.BaseReplicationItemUploadResponse
    {
        public string BlobName { get; set; }

        public string BlockId { get; set; }
    }
}
