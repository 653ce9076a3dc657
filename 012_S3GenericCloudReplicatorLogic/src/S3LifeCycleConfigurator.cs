/*
 * Base for lifecycle setup of an S3-compatible bucket: the constructor resolves the S3 operations
 * service and the validation manager registered under the subclass's replicator name, and each
 * subclass implements ConfigureBucket using them.
 */
using Common.Interfaces;
using Common.Models.S3Compatible;
using CloudInteractionManager.S3Compatible.Interfaces;
using S3GenericCloudReplicatorLogic.Interfaces;
using ReplicatorCommon.Interfaces;
using System.Threading.Tasks;
using CloudInteractionManager.S3CompatibleBase.S3;

namespace S3GenericCloudReplicatorLogic
{
    public abstract class S3LifeCycleConfigurator : IS3LifeCycleConfigurator
    {
        protected ILog log;
        protected IS3Operations s3Operations;
        protected IS3ValidationManager validationManager;

        public abstract Task ConfigureBucket(S3AuthModelBase authModel, object additionalRetentionInformation, int cleanUpIncompleteUploadsRetention);
        
        protected abstract string GetReplicatorName();

        /// <summary>
        /// Both services are found by the name GetReplicatorName returns, and that runs before the
        /// subclass constructor body, so it must not rely on subclass fields.
        /// </summary>
        protected S3LifeCycleConfigurator(ICloudReplicatorResolver resolver, ILog logger)
        {
            log = logger;
            s3Operations = resolver.GetServiceByName<IS3Operations>(GetReplicatorName());
            validationManager = resolver.GetServiceByName<IS3ValidationManager>(GetReplicatorName());
        }
    }
}
