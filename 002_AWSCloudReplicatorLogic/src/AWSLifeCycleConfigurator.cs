/*
 * Configures an AWS bucket's lifecycle. It checks the credentials first, then asks the AWS S3
 * operations service to archive objects to Glacier and to clean up incomplete uploads. The
 * constructor fetches the operations and validation services by the name that GetReplicatorName
 * returns.
 */
using AWSCloudReplicatorLogic.Interfaces;
using CloudInteractionManager.AWS.Interfaces;
using Common.Interfaces;
using Common.Models.AWS;
using Common.Models.S3Compatible;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.Threading.Tasks;

namespace AWSCloudReplicatorLogic
{
    public class AWSLifeCycleConfigurator : S3LifeCycleConfigurator, IAWSLifeCycleConfigurator
    {
        private IAmazonS3Operations awsS3operations;
        public AWSLifeCycleConfigurator(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
            this.log = logger;
            this.s3Operations = resolver.GetServiceByName<IAmazonS3Operations>(this.GetReplicatorName());
            // Keeps the same service under its IAmazonS3Operations type for the Glacier call in
            // ConfigureBucket.
            this.awsS3operations = (IAmazonS3Operations) this.s3Operations;
            this.validationManager = resolver.GetServiceByName<IAWSValidationManager>(this.GetReplicatorName());
        }

        /// <summary>
        /// Only AWSAuthModel credentials are accepted. s3toGlacierRetention is unboxed to int, so
        /// it must hold a boxed int or the cast throws InvalidCastException. A null authModel
        /// reaches the else branch and throws NullReferenceException on GetType.
        /// </summary>
        public override async Task ConfigureBucket(S3AuthModelBase authModel, object s3toGlacierRetention, int cleanUpIncompleteUploadsRetention)
        {

            var model = (authModel as AWSAuthModel);
            if (model != null)
            {
                // Validation runs before any change, so credentials that fail it throw here and
                // the bucket is left untouched. AllowRulesInBucket is true, so a bucket that
                // already has rules is not rejected.
                this.validationManager.ValidateCredentialsAndThrow(model, new AWSValidationParams() { AllowRulesInBucket = true }, this.log);
                await this.awsS3operations.ConfigureArchivingToGlacier(model, (int)s3toGlacierRetention, cleanUpIncompleteUploadsRetention);
            }
            else
            {
                // The message names both the expected and the actual model type.
                throw new Exception("Expected AuthModel type: " + typeof(AWSAuthModel).Name + ". But actual is: " + authModel.GetType().Name);
            }
        }

        protected override string GetReplicatorName()
        {
            return "AWSCloudReplicator";
        }
    }
}
