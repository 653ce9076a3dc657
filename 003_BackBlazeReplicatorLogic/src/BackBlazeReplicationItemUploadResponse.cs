using ReplicatorCommon;

namespace BackBlazeReplicatorLogic
{
    /// <summary>
    /// Upload progress of one BackBlaze file; UploadId holds the B2 file id.
    /// </summary>
    public class BackBlazeReplicationItemUploadResponse : BaseReplicationItemUploadResponse
    {
    }
}
