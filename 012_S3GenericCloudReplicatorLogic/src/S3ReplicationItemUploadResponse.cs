/*
 * Carries the result of one S3 upload step, adding the kind of upload to the shared response
 * fields.
 */
using CloudInteractionManager.S3Compatible;
using ReplicatorCommon;

namespace S3GenericCloudReplicatorLogic
{
    public class S3ReplicationItemUploadResponse: BaseReplicationItemUploadResponse
    {
        public UploadType UploadType { get; set; }
    }
}
