/*
 * Names an upload response for this replicator, adding nothing to
 * BaseReplicationItemUploadResponse beyond its base constructor.
 */
using ReplicatorCommon;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferReplicationItemUploadResponse : BaseReplicationItemUploadResponse
    {
        public SimpleFileTransferReplicationItemUploadResponse() : base()
        {
        }
    }
}
