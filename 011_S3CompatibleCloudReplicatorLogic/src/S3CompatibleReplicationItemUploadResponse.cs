/*
 * Gives the generic S3 upload response a distinct S3-compatible type, used as the uploader's
 * generic argument; it adds no members.
 */
using S3GenericCloudReplicatorLogic;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleReplicationItemUploadResponse : S3ReplicationItemUploadResponse
  {
  }
}
