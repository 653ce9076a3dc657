/*
 * Provides the ActiveScale variant of the S3 lifecycle configurator. The constructor resolves
 * ActiveScale S3 operations and the ActiveScale validation manager under the name from
 * GetReplicatorName. Configuring a bucket does nothing.
 */
using Common.Interfaces;
using Common.Models.S3Compatible;
using CloudInteractionManager.ActiveScale.Interfaces;
using ReplicatorCommon.Interfaces;
using System.Threading.Tasks;
using ActiveScaleCloudReplicatorLogic.Interfaces;

namespace ActiveScaleCloudReplicatorLogic
{
    public class ActiveScaleLifeCycleConfigurator : S3GenericCloudReplicatorLogic.S3LifeCycleConfigurator, IActiveScaleLifeCycleConfiguration
    {
        public ActiveScaleLifeCycleConfigurator(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
            log = logger;
            s3Operations = resolver.GetServiceByName<IActiveScaleS3Operations>(GetReplicatorName());
            validationManager = resolver.GetServiceByName<IActiveScaleValidationManager>(GetReplicatorName());
        }

        /// <summary>
        /// Returns an already completed task without touching the bucket, so the retention and
        /// incomplete-upload clean-up values passed in have no effect for ActiveScale.
        /// </summary>
        public override Task ConfigureBucket(S3AuthModelBase authModel, object additionalRetentionInformation, int cleanUpIncompleteUploadsRetention)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The constructor calls this virtual method before the derived constructor body runs; that
        /// works because it only returns a constant and reads no instance state.
        /// </summary>
        protected override string GetReplicatorName()
        {
            return "ActiveScaleCloudReplicator";
        }
    }
}
