/*
 * AWS-specific name for the generic S3 upload response; adds no members.
 */
using S3GenericCloudReplicatorLogic;

namespace AWSCloudReplicatorLogic
{
    public class AWSReplicationItemUploadResponse : S3ReplicationItemUploadResponse
    {
    }
}
