using CloudianReplicatorLogic.Interfaces;
using CloudInteractionManager.Cloudian.Interfaces;
using Common.Interfaces;
using Common.Models.S3Compatible;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System.Threading.Tasks;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Reuses the generic S3 lifecycle logic with operations and validation manager resolved under
    /// the Cloudian name.
    /// </summary>
    public class CloudianLifeCycleConfigurator : S3LifeCycleConfigurator
    {
        public CloudianLifeCycleConfigurator(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
            log = logger;
            s3Operations = resolver.GetServiceByName<ICloudianS3Operations>(GetReplicatorName());
            validationManager = resolver.GetServiceByName<ICloudianValidationManager>(GetReplicatorName());
        }

        /// <summary>
        /// No lifecycle or retention rules are written for Cloudian; the arguments are ignored.
        /// </summary>
        public override Task ConfigureBucket(S3AuthModelBase authModel, object additionalRetentionInformation, int cleanUpIncompleteUploadsRetention)
        {
            return Task.CompletedTask;
        }

        protected override string GetReplicatorName()
        {
            return "CloudianCloudReplicator";
        }
    }
}
