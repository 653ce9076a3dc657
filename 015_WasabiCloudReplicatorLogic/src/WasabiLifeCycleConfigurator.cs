using Common.Interfaces;
using Common.Models.S3Compatible;
using CloudInteractionManager.Wasabi.Interfaces;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System.Threading.Tasks;
using WasabiCloudReplicatorLogic.Interfaces;

namespace WasabiCloudReplicatorLogic
{
    /// <seealso cref="S3GenericCloudReplicatorLogic.S3LifeCycleConfigurator" />
    /// <seealso cref="WasabiCloudReplicatorLogic.Interfaces.IWasabiLifecycleConfiguration" />
    public class WasabiLifeCycleConfigurator : S3LifeCycleConfigurator, IWasabiLifecycleConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WasabiLifeCycleConfigurator" /> class.
        /// </summary>
        /// <param name="resolver">The resolver.</param>
        /// <param name="logger">The logger.</param>
        public WasabiLifeCycleConfigurator(ICloudReplicatorResolver resolver, ILog logger) :
            base(resolver, logger)
        {
            // The base constructor also receives the logger; this assignment keeps the field set
            // to the same instance.
            log = logger;
            // GetReplicatorName is a virtual call made during construction; the override returns a
            // constant, so the lookup name here is always "WasabiCloudReplicator".
            s3Operations = resolver.GetServiceByName<IWasabiS3Operations>(GetReplicatorName());
            validationManager = resolver.GetServiceByName<IWasabiValidationManager>(GetReplicatorName());
        }

        /// <summary>
        /// Configures the bucket.
        /// </summary>
        /// <param name="authModel">The authentication model.</param>
        /// <param name="additionalRetentionInformation">The additional retention information.</param>
        /// <param name="cleanUpIncompleteUploadsRetention">The clean up incomplete uploads retention.</param>
        public override Task ConfigureBucket(S3AuthModelBase authModel, object additionalRetentionInformation, int cleanUpIncompleteUploadsRetention)
        {
            // No bucket configuration is done here: the call completes at once and every argument
            // is ignored, including the clean-up retention.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Must match the name the services are registered under, because the constructor resolves
        /// its dependencies through it.
        /// </summary>
        protected override string GetReplicatorName()
        {
            return "WasabiCloudReplicator";
        }
    }
}
