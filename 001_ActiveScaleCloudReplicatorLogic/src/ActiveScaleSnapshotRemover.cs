/*
 * Specialises the S3 snapshot remover for ActiveScale by resolving ActiveScale S3 operations into
 * the inherited field and reporting the replicator name; the removal logic itself is inherited.
 */
using Common.Interfaces;
using CloudInteractionManager.ActiveScale.Interfaces;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace ActiveScaleCloudReplicatorLogic
{
    public class ActiveScaleSnapshotRemover : S3CloudSnapshotRemover
    {
        public ActiveScaleSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
            log = logger;
            s3Operations = resolver.GetServiceByName<IActiveScaleS3Operations>("ActiveScaleCloudReplicator");
        }

        protected override string GetReplicatorName()
        {
            return "ActiveScaleCloudReplicator";
        }
    }
}
