/*
 * Adapts the generic S3 snapshot remover to AWS. It supplies the replicator and remover names and
 * uses the S3 operations service registered for "AWSCloudReplicator".
 */
using CloudInteractionManager.AWS.Interfaces;
using Common.Interfaces;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace AWSCloudReplicatorLogic
{
    public class AWSCloudSnapshotRemover : S3CloudSnapshotRemover
    {
        public AWSCloudSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger)
        {
            this.log = logger;
            // The base constructor has already run when this body executes, so this replaces any
            // value it left in s3Operations.
            this.s3Operations = resolver.GetServiceByName<IAmazonS3Operations>("AWSCloudReplicator");
        }

        protected override string GetReplicatorName()
        {
            return "AWSCloudReplicator";
        }

        protected override string GetCloudSnapshotRemoverName()
        {
            return "AWSCloudSnapshotRemover";
        }
    }
}
