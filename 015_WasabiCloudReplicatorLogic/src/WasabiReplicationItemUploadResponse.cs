using S3GenericCloudReplicatorLogic;

namespace WasabiCloudReplicatorLogic
{
    /// <summary>
    ///  
    /// Wasabi implementation of generic <see cref="S3ReplicationItemUploadResponse"/>.
    /// </summary>
    /// <seealso cref="ReplicatorCommon.Generic.GenericReplicationItemUploadResponse" />
    public class WasabiReplicationItemUploadResponse : S3ReplicationItemUploadResponse
    {
    }
}
