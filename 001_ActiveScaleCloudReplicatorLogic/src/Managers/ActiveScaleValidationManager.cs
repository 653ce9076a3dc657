/*
 * Validates ActiveScale credentials in two ways. ValidateSettingsAsync returns an ActiveScale
 * cloud validation result as a value, while ValidateCredentialsAndThrow runs the check
 * synchronously and turns each failing result code into an exception. The constructor keeps the
 * logger, records the start time and builds an AWS region endpoint manager from configuration for
 * the base class.
 */
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.ActiveScale;
using CloudInteractionManager.ActiveScale;
using CloudInteractionManager.AWS;
using CloudInteractionManager.Interfaces;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using S3GenericCloudReplicatorLogic.Managers;
using System;
using System.Threading.Tasks;
using ActiveScaleCloudReplicatorLogic.Interfaces;
using CloudInteractionManager;

namespace ActiveScaleCloudReplicatorLogic.Managers
{
    public class ActiveScaleValidationManager : S3ValidationManager<ActiveScaleAuthModel, ActiveScaleValidationParameters>,
        IActiveScaleValidationManager
    {
        public ActiveScaleValidationManager(ILog logger, IConfiguration configuration) : base(logger, configuration)
        {
            Logger = logger;
            startTime = DateTime.Now;
            RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Sealed, so further subclasses cannot replace how the endpoint manager built in the
        /// constructor is exposed.
        /// </summary>
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        public override async Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
        {
            // With null credentials the cast yields null, and the throw below calls GetType on
            // null, which raises NullReferenceException instead of the descriptive message.
            var activeScaleAuthModel = credentials as ActiveScaleAuthModel;
            if(activeScaleAuthModel != null)
            {
                var asValidationManager = new ActiveScaleCloudInteractionValidationManager(Logger, Configuration);
                // No signature version or bucket-rule flag is passed, and the result is returned
                // unexamined, so failing codes reach the caller as data rather than exceptions.
                return await asValidationManager.ValidateCredentialsAsync(activeScaleAuthModel.AccessKey, activeScaleAuthModel.SecretKey,
                    activeScaleAuthModel.LoginRegion, activeScaleAuthModel.Bucket, activeScaleAuthModel.ServiceUrl);
            }

            throw new Exception("Expecting credentials of type " + typeof(ActiveScaleAuthModel).Name + ", but found " + credentials.GetType().Name);
        }

        protected override void ValidateCredentialsAndThrow(string accessKey, string secretKey, string region, string bucket,
            string serviceURL, bool allowBucketRules, string signatureVersion)
        {
            CloudInteractionManager.S3Compatible.Base.S3CloudInteractionValidationManager validationManager =
                new ActiveScaleCloudInteractionValidationManager(Logger, Configuration);
            // Result blocks the calling thread until validation finishes; an exception inside the
            // task surfaces wrapped in an AggregateException.
            var validationResult = validationManager.ValidateCredentialsAsync(accessKey, secretKey, region, bucket, serviceURL, signatureVersion).Result;
            Logger.LogInfo(nameof(ActiveScaleValidationManager) + $"::Start validation of cloud parameters. Result: {validationResult.S3CredentialsModelValidationEnum}");

            // Codes are checked in order and the first match throws. Any code not listed, and
            // BucketContainsRules when allowBucketRules is true, falls through to the success log.
            if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
            {
                throw new NoInternetConnectionException("No internet connection");
            }
            else if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.ValidationFailed)
            {
                throw new CredentialsValidationException(validationResult, "Validation failed");
            }
            else if(validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials)
            {
                throw new CredentialsValidationException(validationResult, "Invalid access or security key");
            }
            else if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.S3RegionDoesNotExist)
            {
                throw new CredentialsValidationException(validationResult, "Region " + region + " does not exist");
            }
            else if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist)
            {
                throw new CredentialsValidationException(validationResult, "Bucket does not exist. Bucket name: '" + bucket + "'");
            }
            else if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.S3InvalidRegion)
            {
                // For example, region "r1" with an empty RecommendedRegion gives "Invalid region:
                // r1. No recommended region."
                if (string.IsNullOrEmpty(validationResult.RecommendedRegion))
                {
                    throw new CredentialsValidationException(validationResult, "Invalid region: " + region + ". No recommended region.");
                }
                else
                {
                    throw new CredentialsValidationException(validationResult, "Invalid region: " + region + ". Recommended region: " + validationResult.RecommendedRegion);
                }
            }
            else if (!allowBucketRules && validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketContainsRules)
            {
                throw new CredentialsValidationException(validationResult, "Bucket '" + bucket + "' already contain rules.");
            }
            // Reached for every result code not matched above, including codes the checks do not
            // name.
            Logger.LogInfo("ActiveScaleValidationManager::ValidateCredentialsAndThrowAll parameters are valid.");
        }
    }
}
