/*
 * Sets bucket lifecycle rules. The credentials are checked first through the validation manager,
 * and only then is the lifecycle call handed to the cloud operations service. Both services are
 * resolved once, in the constructor, under the same service name.
 */
using System.Threading;
using System.Threading.Tasks;
using BackBlazeReplicatorLogic.Interfaces;
using Common.Interfaces;
using Common.Models;
using Common.Models.BackBlaze;
using CloudInteractionManager.BackBlaze.Interfaces;
using ReplicatorCommon.Interfaces;

namespace BackBlazeReplicatorLogic
{
    public class BackBlazeBucketConfiguration : IBackBlazeBucketConfiguration
    {
        private ILog log;
        private IBackBlazeOperations backBlazeOperations;
        private IValidationManager validationManager;

        public BackBlazeBucketConfiguration(ICloudReplicatorResolver resolver, ILog logger)
        {
            log = logger;
            backBlazeOperations = resolver.GetServiceByName<IBackBlazeOperations>("BackBlazeReplicator");
            validationManager = resolver.GetServiceByName<IValidationManager>("BackBlazeReplicator");
        }

        public Task ConfigureBucket(BackBlazeAuthModel authModel, int? daysFromHidingToDeleting, int? daysFromUploadingToHiding,
            string prefix, CancellationToken cancellationToken)
        {
            var validateParams = new BackBlazeValidationParams { AllowRulesInBucket = true };
            // The method is not async, so a validation failure is thrown straight to the caller
            // before any task exists, and the lifecycle call is never started.
            validationManager.ValidateCredentialsAndThrow(authModel, validateParams, log);
            return backBlazeOperations.ConfigureBucketLifecycle(authModel, daysFromHidingToDeleting, daysFromUploadingToHiding, prefix, cancellationToken);
        }
    }
}
