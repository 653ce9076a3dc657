/*
 * Adds a map from upload part number to Azure block ID to the common upload request.
 */
using ReplicatorCommon;
using System.Collections.Generic;

namespace AzureReplicatorLogic
{
    public class AzureReplicationItemUploadRequest : ReplicationItemUploadRequest
    {
        public Dictionary<long, string> AzureUploadPartNumberAndBlockId { get; set; }
    }
}
