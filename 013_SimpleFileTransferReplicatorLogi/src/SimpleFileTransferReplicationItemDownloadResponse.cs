/*
 * Names a download response for this replicator, adding nothing to
 * BaseReplicationItemDownloadResponse.
 */
using ReplicatorCommon;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferReplicationItemDownloadResponse : BaseReplicationItemDownloadResponse
    {
        public SimpleFileTransferReplicationItemDownloadResponse()
        {
        }
    }
}
