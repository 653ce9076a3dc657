using CloudInteractionManager.Cloudian.Interfaces;
using Common.Interfaces;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Snapshot removal is the generic S3 logic, with operations resolved under the Cloudian name.
    /// </summary>
    public class CloudianSnapshotRemover : S3CloudSnapshotRemover
    {
        public CloudianSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
            log = logger;
            s3Operations = resolver.GetServiceByName<ICloudianS3Operations>("CloudianCloudReplicator");
        }

        protected override string GetReplicatorName()
        {
            return "CloudianCloudReplicator";
        }
    }
}
