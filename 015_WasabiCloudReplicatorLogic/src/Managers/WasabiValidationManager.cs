/*
 * Validates Wasabi credentials and settings and lists the selectable regions, building on the
 * generic S3 validation manager. Each validation creates a new
 * WasabiCloudInteractionValidationManager from the stored Logger and Configuration and asks it to
 * check the access key, secret key, region, bucket and service URL. ValidateSettingsAsync hands
 * that result back to the caller, while ValidateCredentialsAndThrow turns each failing result code
 * into an exception. Region listing reads the WasabiRegionEndpointManager created in the
 * constructor.
 */
using Amazon;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.Wasabi;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.Wasabi;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;
using WasabiCloudReplicatorLogic.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace WasabiCloudReplicatorLogic.Managers
{
    /// <seealso cref="WasabiCloudReplicatorLogic.Interfaces.IWasabiValidationManager" />
    public class WasabiValidationManager : S3ValidationManager<WasabiAuthModel, WasabiValidationParameters>, IWasabiValidationManager
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WasabiValidationManager"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="configuration">The configuration.</param>
        public WasabiValidationManager(ILog logger, IConfiguration configuration) : base (logger, configuration)
        {
            Logger = logger;
            startTime = DateTime.Now;
            // One WasabiRegionEndpointManager is created per validation manager, from the same
            // configuration and logger, and GetEndpointRegions reads from it.
            RegionEndpointManager = new WasabiRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Sealed, so the assignment in the constructor sets this property and cannot be routed to
        /// an override in a subclass.
        /// </summary>
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        /// <summary>
        /// Tries to connect and authenticate against storage service using given credentials
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <returns>
        /// true if authentication succeeded
        /// </returns>
        public override async Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
        {
            // The as-cast yields null for any other credential type, and the next check turns that
            // into an exception naming both the expected and the actual type.
            var wasabiCredentials = credentials as WasabiAuthModel;

            if (wasabiCredentials == null)
            {
                throw new Exception(
                    "Expecting credentials of type " + typeof(WasabiAuthModel).Name
                                                     + ", but found " + credentials.GetType().Name);
            }

            // Unlike ValidateCredentialsAndThrow, this call passes no signature version, and it
            // returns the result whatever its code, without turning it into an exception.
            var result = await new WasabiCloudInteractionValidationManager(Logger, Configuration)
                .ValidateCredentialsAsync(wasabiCredentials.AccessKey, wasabiCredentials.SecretKey, wasabiCredentials.LoginRegion,
                  wasabiCredentials.Bucket, wasabiCredentials.ServiceUrl);

            return result;
        }

        /// <summary>
        /// Lists possible regions for given cloud.
        /// </summary>
        public override List<EndpointRegionModel> GetEndpointRegions()
        {
            // Every region starts with IsDefault false and its own display name; only the default
            // entry is changed below.
            var result = RegionEndpointManager.RegionEndpoints.Select(r => new EndpointRegionModel()
            {
                Name = r.SystemName,
                DisplayName = r.DisplayName,
                IsDefault = false
            }).ToList();

            RegionEndpoint defaultRegion = RegionEndpointManager.GetDefaultRegion();

            // Regions are matched by SystemName. For example, with entries named a and b and a
            // default region whose SystemName is b, entry b gets IsDefault true and its display
            // name Foo becomes "US Standard (Foo)". If no entry matches, the list is returned with
            // no default marked.
            var def = result.FirstOrDefault(r => r.Name == defaultRegion.SystemName);

            if (def != null)
            {
                def.IsDefault = true;
                def.DisplayName = "US Standard (" + def.DisplayName + ")";
            }

            return result;
        }

        /// <summary>
        /// Validates the credentials and throw all.
        /// </summary>
        /// <param name="accessKey">The access key.</param>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="region">The region.</param>
        /// <param name="bucket">The bucket.</param>
        /// <exception cref="CredentialsValidationException">
        /// </exception>
        /// <exception cref="ReplicatorCommon.Exceptions.NoInternetConnectionException">No internet connection</exception>
        protected override void ValidateCredentialsAndThrow(string accessKey, string secretKey, string region, string bucket,
            string serviceURL, bool allowBucketRules, string signatureVersion)
        {
            // .Result blocks the calling thread until validation finishes, and an exception thrown
            // inside the async call reaches the caller wrapped in an AggregateException.
            var validationResult = new WasabiCloudInteractionValidationManager(Logger, Configuration)
                .ValidateCredentialsAsync(accessKey, secretKey, region,
                 bucket, serviceURL, signatureVersion).Result;
         

            Logger.LogInfo($"{nameof(WasabiValidationManager)}::Start validation of cloud parameters. Result: {validationResult.S3CredentialsModelValidationEnum}");

            // The checks run in a fixed order and the first matching code throws; any code not
            // listed below falls through to the final log line.
            if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
            {
                throw new NoInternetConnectionException("No internet connection");
            }

            if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.ValidationFailed)
            {
                throw new CredentialsValidationException(validationResult, "Validation failed");
            }

            if (validationResult.S3CredentialsModelValidationEnum ==
                CloudReplicatorValidationAndErrorCodes.InvalidCredentials)
            {
                throw new CredentialsValidationException(validationResult, "Invalid access or security key");
            }

            if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.S3RegionDoesNotExist)
            {
                throw new CredentialsValidationException(validationResult, $"Region {region} does not exist");
            }

            if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist)
            {
                throw new CredentialsValidationException(validationResult, $"Bucket does not exist. Bucket name: '{bucket}'");
            }

            // An invalid region gives a message that names the recommended region when the result
            // carries one, and says there is none when RecommendedRegion is null or empty.
            if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.S3InvalidRegion)
            {
                if (string.IsNullOrEmpty(validationResult.RecommendedRegion))
                {
                    throw new CredentialsValidationException(validationResult, $"Invalid region: {region}. No recommended region.");
                }

                throw new CredentialsValidationException(validationResult, $"Invalid region: {region}. Recommended region: {validationResult.RecommendedRegion}");
            }

            // BucketContainsRules counts as an error only when the caller disallows bucket rules;
            // with allowBucketRules true, this code passes as valid.
            if (!allowBucketRules && validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketContainsRules)
            {
                throw new CredentialsValidationException(validationResult, $"Bucket '{bucket}' already contain rules.");
            }

            Logger.LogInfo($"{nameof(WasabiValidationManager)}::{nameof(ValidateCredentialsAndThrow)}All parameters are valid.");
        }
    }
}
