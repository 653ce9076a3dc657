/*
 * Checks Cloudian S3 settings by handing the access key, secret key, region, bucket and service
 * URL to a new CloudianCloudInteractionValidationManager on every call. ValidateSettingsAsync
 * returns that check's result as is, while ValidateCredentialsAndThrow waits on the same check and
 * turns each failing result code into an exception. The constructor sets the region endpoint list
 * to the AWS region manager built from the same configuration and logger.
 */
using CloudianReplicatorLogic.Interfaces;
using CloudInteractionManager.AWS;
using CloudInteractionManager.Cloudian;
using CloudInteractionManager.Interfaces;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.Cloudian;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Exceptions;
using S3GenericCloudReplicatorLogic.Managers;
using System;
using System.Threading.Tasks;

namespace CloudianReplicatorLogic.Managers
{
    /// <summary>
    /// Validates Cloudian credentials through <see cref="CloudianCloudInteractionValidationManager"/>.
    /// </summary>
    public class CloudianValidationManager : S3ValidationManager<CloudianAuthModel, CloudianValidationParameters>, ICloudianValidationManager
    {
        public CloudianValidationManager(ILog logger, IConfiguration configuration) : base(logger, configuration)
        {
            // The same region list the Cloudian client strategy and cloud validation use.
            RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Sealed, so derived classes cannot replace it; here only the constructor assigns it.
        /// </summary>
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        public override async Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
        {
            // A null argument fails this pattern too and reaches the throw, where
            // credentials?.GetType() yields null, so the message ends with "but found ".
            if (credentials is CloudianAuthModel cloudianCredentials)
            {
                // LoginRegion is used as the region, and no signature version is passed, unlike
                // the call in ValidateCredentialsAndThrow.
                return await new CloudianCloudInteractionValidationManager(Logger, Configuration)
                    .ValidateCredentialsAsync(cloudianCredentials.AccessKey, cloudianCredentials.SecretKey, cloudianCredentials.LoginRegion,
                        cloudianCredentials.Bucket, cloudianCredentials.ServiceUrl);
            }

            throw new Exception("Expecting credentials of type " + typeof(CloudianAuthModel).Name + ", but found " + credentials?.GetType().Name);
        }

        /// <summary>
        /// Each failing result code maps to one exception; Ok, and BucketContainsRules when rules
        /// are allowed, pass.
        /// </summary>
        protected override void ValidateCredentialsAndThrow(string accessKey, string secretKey, string region, string bucket,
            string serviceURL, bool allowBucketRules, string signatureVersion)
        {
            // .Result blocks the calling thread until validation finishes; if the task faults, the
            // error comes out wrapped in an AggregateException.
            var validationResult = new CloudianCloudInteractionValidationManager(Logger, Configuration)
                .ValidateCredentialsAsync(accessKey, secretKey, region, bucket, serviceURL, signatureVersion).Result;

            // Logged before the switch, so failing codes are recorded as well as passing ones.
            Logger.LogInfo($"{nameof(CloudianValidationManager)}::Start validation of cloud parameters. Result: {validationResult.S3CredentialsModelValidationEnum}");

            switch (validationResult.S3CredentialsModelValidationEnum)
            {
                // This is the only code that throws NoInternetConnectionException, which carries
                // no result; every other failure uses CredentialsValidationException with the
                // result attached.
                case CloudReplicatorValidationAndErrorCodes.NoInternetConnection:
                    throw new NoInternetConnectionException("No internet connection");
                case CloudReplicatorValidationAndErrorCodes.NoInternerConnectionOrIncorrectServiceURL:
                    throw new CredentialsValidationException(validationResult, "No internet connection or incorrect Service URL");
                case CloudReplicatorValidationAndErrorCodes.ServiceURLNotSpecified:
                    throw new CredentialsValidationException(validationResult, "Service URL is not specified");
                case CloudReplicatorValidationAndErrorCodes.ValidationFailed:
                    throw new CredentialsValidationException(validationResult, "Validation failed");
                case CloudReplicatorValidationAndErrorCodes.InvalidCredentials:
                    throw new CredentialsValidationException(validationResult, "Invalid access or security key");
                case CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist:
                    throw new CredentialsValidationException(validationResult, $"Bucket does not exist. Bucket name: '{bucket}'");
                // With allowBucketRules false, a bucket "b" that has rules throws "Bucket 'b'
                // already contain rules."; with it true, the case falls through to success.
                case CloudReplicatorValidationAndErrorCodes.BucketContainsRules:
                    if (!allowBucketRules)
                    {
                        throw new CredentialsValidationException(validationResult, $"Bucket '{bucket}' already contain rules.");
                    }
                    break;
            }

            // The switch has no default, so Ok and any code not listed above reach this line as
            // success.
            Logger.LogInfo($"{nameof(CloudianValidationManager)}::{nameof(ValidateCredentialsAndThrow)} All parameters are valid.");
        }
    }
}
