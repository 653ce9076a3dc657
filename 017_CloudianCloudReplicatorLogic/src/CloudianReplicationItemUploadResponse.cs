using S3GenericCloudReplicatorLogic;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Cloudian upload response; adds nothing to <see cref="S3ReplicationItemUploadResponse"/>.
    /// </summary>
    public class CloudianReplicationItemUploadResponse : S3ReplicationItemUploadResponse
    {
    }
}
