/*
 * Validates AWS credentials, region and bucket by handing each check to a new
 * AWSCloudInteractionValidationManager built from the logger and configuration.
 * ValidateSettingsAsync returns the raw result to its caller. ValidateCredentialsAndThrow turns
 * each failing result code into an exception and returns normally only when no branch matches.
 * Region endpoints are served by an AWSRegionEndpointManager created once in the constructor.
 */
using System;
using System.Threading.Tasks;
using AWSCloudReplicatorLogic.Interfaces;
using CloudInteractionManager.AWS;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.AWS;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Exceptions;
using S3GenericCloudReplicatorLogic.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;

namespace AWSCloudReplicatorLogic.Managers
{
    public class AWSValidationManager : S3ValidationManager<AWSAuthModel, AWSValidationParams>, IS3ValidationManager, IAWSValidationManager
    {
        public AWSValidationManager(ILog logger, IConfiguration configuration)
            : base(logger, configuration)
        {
            this.Logger = logger;
            this.startTime = DateTime.Now;
            this.RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Sealed, so subclasses cannot replace the AWS endpoint manager assigned in the
        /// constructor.
        /// </summary>
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        /// <summary>
        /// Only AWSAuthModel is accepted. Any other type throws a plain Exception, and null
        /// credentials throw NullReferenceException on GetType.
        /// </summary>
        public async override Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
        {
            if (credentials is AWSAuthModel)
            {
                // A new validator is created for each call; none is kept between calls.
                var validationManager = new AWSCloudInteractionValidationManager(this.Logger, this.Configuration);

                return await validationManager.ValidateCredentialsAsync((credentials as AWSAuthModel).AccessKey,
                    (credentials as AWSAuthModel).SecretKey, (credentials as AWSAuthModel).LoginRegion,
                    (credentials as AWSAuthModel).Bucket, (credentials as AWSAuthModel).ServiceUrl);
            }
            else
            {
                throw new Exception("Expecting credentials of type " + typeof(AWSAuthModel).Name + ", but found " + credentials.GetType().Name);
            }
        }

        /// <summary>
        /// Used by the synchronous ValidateCredentialsAndThrow path, for example from
        /// AWSLifeCycleConfigurator.ConfigureBucket.
        /// </summary>
        protected override void ValidateCredentialsAndThrow(string accessKey, string secretKey, string region, string bucket, string serviceURL, bool allowBucketRules, string signatureVersion)
        {
            var awsValidationManager = new AWSCloudInteractionValidationManager(this.Logger, Configuration);

            // .Result blocks the calling thread until the network check ends. A failure inside the
            // task surfaces as an AggregateException rather than the original exception.
            var result = awsValidationManager.ValidateCredentialsAsync(accessKey, secretKey, region, bucket, serviceURL, signatureVersion).Result;

            this.Logger.LogInfo($"{nameof(AWSValidationManager)}::Start validation of cloud parameters. Result: {result.S3CredentialsModelValidationEnum}");

            // The codes are tested in order and the first match throws. NoInternetConnection gets
            // its own exception type; the other failures throw CredentialsValidationException
            // carrying the full result.
            if (result.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
            {
                throw new NoInternetConnectionException("No internet connection");
            }
            else if (result.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.ValidationFailed)
            {
                throw new CredentialsValidationException(result, "Validation failed");
            }
            else if (result.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials)
            {
                throw new CredentialsValidationException(result, "Invalid access or security key");
            }
            else if (result.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.S3InvalidRegion)
            {
                throw new CredentialsValidationException(result, "Region " + region + " does not exist");
            }
            else if (result.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist)
            {
                throw new CredentialsValidationException(result, "Bucket does not exist. Bucket " +
                                                                $"name: '{bucket}'");
            }
            else if (result.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.S3InvalidRegion)
            {
                if(string.IsNullOrEmpty(result.RecommendedRegion))
                    throw new CredentialsValidationException(result, $"Invalid region: {region}. No recommended region.");
                else
                    throw new CredentialsValidationException(result, $"Invalid region: {region}. Recommended region: {result.RecommendedRegion}");
            }
            else if (allowBucketRules == false && result.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketContainsRules)
            {
                throw new CredentialsValidationException(result, "Bucket '" + bucket + "' already contain rules.");
            }

            // Reached for any result code no branch above matches, including an allowed
            // BucketContainsRules.
            this.Logger.LogInfo("AWSValidationManager::ValidateCredentialsAndThrowAll parameters are valid.");
        }
    }
}
