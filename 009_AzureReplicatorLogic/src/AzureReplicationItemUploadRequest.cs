/*
 * Upload request extended for Azure with a map from each upload part number to its block id.
 */
using ReplicatorCommon;
using System;
using System.Collections.Generic;

namespace AzureReplicatorLogic
{
    public class AzureReplicationItemUploadRequest:ReplicationItemUploadRequest
    {
        public Dictionary<Int64,string> AzureUploadPartNumberAndBlockId { get; set; }
    }
}
