namespace AzureReplicatorLogic
{
    using AzureReplicatorLogic.Interfaces;
    using CloudInteractionManager.AzureInteraction;
    using CloudInteractionManager.Interfaces;
    using Common;
    using Common.Interfaces;
    using Common.Models;
    using Common.Models.Azure;
    using DataAccessLayer;
    using Microsoft.Extensions.Configuration;
    using ReplicatorCommon;
    using ReplicatorCommon.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using CommonValidationExceptions = ReplicatorCommon.Exceptions;

    /// <summary>
    /// Azure replicator specific validation manager.
    /// </summary>
    public class AzureValidationManager : IAzureValidationManager
    {
        private DateTime startTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureValidationManager"/> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="configuration">Configuration.</param>
        public AzureValidationManager(ILog logger, IConfiguration configuration)
        {
            Logger = logger;
            // Local time is captured once, at construction. Uptime therefore counts from when this
            // manager was created, not from when the process started.
            startTime = DateTime.Now;
            // The region manager is built here rather than injected, so it always reads its
            // regions from the configuration passed to this constructor.
            RegionEndpointManager = new AzureRegionEndpointManager(configuration, logger);
            // The Azure clients read the optional blob endpoint setting from this configuration.
            AzureStorageHelper.Configuration = configuration;
        }

        /// <summary>
        /// Gets database version.
        /// </summary>
        public string DatabaseVersion => DALHelper.GetDatabaseVersion().ToString();

        /// <summary>
        /// Gets service version.
        /// </summary>
        public string Version => Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        /// <summary>
        /// Gets the time for which the service has been alive without interruption and a response.
        /// </summary>
        public TimeSpan Uptime => DateTime.Now - startTime;

        /// <summary>
        /// Gets or sets logger.
        /// </summary>
        public ILog Logger { get; set; }

        /// <summary>
        /// Gets or sets the manager of the Azure regional endpoints.
        /// </summary>
        public IRegionEndpointManager RegionEndpointManager { get; set; }

        /// <summary>
        /// Validation of the authentication input data for logging into the cloud.
        /// </summary>
        /// <param name="credentials">Credentials.</param>
        /// <returns>Continuation task.</returns>
        /// <exception cref="Exception">When wrong model comes.</exception>
        public async Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
        {
            // Only the Azure credential model is accepted. Any other subtype goes to the else
            // branch and ends in a general exception instead of a validation result.
            if (credentials is AzureAuthModel)
            {
                var azureCredentials = credentials as AzureAuthModel;

                // The helper reports problems through the returned result rather than by throwing,
                // so callers must inspect the validation code themselves.
                var result = await AzureValidationHelper.ValidateCredentialsAsync(Logger, azureCredentials.AccountName, azureCredentials.AccountKey, azureCredentials.ContainerName, azureCredentials.LoginRegion);

                return result;
            }
            else
            {
                // If credentials is null, the type check fails and GetType throws a
                // NullReferenceException here before this message is built.
                throw new Exception($"Expecting credentials of type {typeof(AzureAuthModel).Name}, but found {credentials.GetType().Name}");
            }
        }

        /// <summary>
        /// Gets list of endpoint regions.
        /// </summary>
        /// <returns>Collection of defined regions and the default one.</returns>
        public List<EndpointRegionModel> GetEndpointRegions()
        {
            // Every region starts as non-default, so at most the one matched below is flagged.
            var endpoints = RegionEndpointManager.RegionEndpoints.Select(r => new EndpointRegionModel { Name = r.SystemName, DisplayName = r.DisplayName, IsDefault = false }).ToList();
            var defaultRegion = RegionEndpointManager.GetDefaultRegion();
            // The match is on SystemName, with exact case. If the default region is not among the
            // configured endpoints, no entry is flagged and the list is returned unchanged.
            var defaultEndpointRegionModel = endpoints.FirstOrDefault(r => r.Name == defaultRegion.SystemName);

            // Mark the endpoint by default.
            if (defaultEndpointRegionModel != null)
            {
                defaultEndpointRegionModel.IsDefault = true;
                defaultEndpointRegionModel.DisplayName = $"{defaultEndpointRegionModel.DisplayName}";
            }

            return endpoints;
        }

        /// <summary>
        /// Checks if all the settings are correct and attempts to create a cloud file service branch.
        /// </summary>
        /// <param name="credentials">Credentials.</param>
        /// <param name="validationParams">Validation parameters.</param>
        /// <param name="log">Logger.</param>
        public void ValidateCredentialsAndThrow(AuthModelBase credentials, ValidationParamsBase validationParams, ILog log)
        {
            if (credentials is AzureAuthModel)
            {
                AzureAuthModel azureCredentials = credentials as AzureAuthModel;

                // This blocks on the async helper with .Result, so this method must not be called
                // from a context that needs the awaited continuation to resume on the same thread.
                // Any exception comes out wrapped in an AggregateException.
                var validationResult = AzureValidationHelper.ValidateCredentialsAsync(log, azureCredentials.AccountName, azureCredentials.AccountKey, azureCredentials.ContainerName, azureCredentials.LoginRegion).Result;

                // The instance Logger is used here, while the helper above gets the log parameter.
                // The two may write to different sinks.
                Logger.LogInfo($"{nameof(AzureValidationManager)}::Start validation of cloud parameters. Result: {validationResult.AzureCredentialsModelValidationEnum}");

                // Each failure code is mapped to an exception. Any code not listed below,
                // including success, falls through and is treated as valid.
                if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials)
                {
                    throw new CredentialsValidationException(validationResult, validationResult.ErrorMessage);
                }
                else if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.ValidationFailed)
                {
                    throw new CredentialsValidationException(validationResult, validationResult.ErrorMessage);
                }
                else if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist)
                {
                    throw new CredentialsValidationException(validationResult, validationResult.ErrorMessage);
                }
                else if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials)
                {
                    throw new CredentialsValidationException(validationResult, validationResult.ErrorMessage);
                }
                else if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
                {
                    // This is the only code mapped to NoInternetConnectionException. The
                    // controller catches that type separately and gives it its own error code.
                    throw new NoInternetConnectionException($"No internet connection");
                }
                else if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.AzureNoInternetConnectionOrInvalidStorageAccount)
                {
                    // Here a fixed message replaces the helper's ErrorMessage, so any detail from
                    // the helper is not passed on to the caller.
                    throw new CredentialsValidationException(validationResult, $"No internet connection or invalid storage account");
                }
                else if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
                {
                    throw new CredentialsValidationException(validationResult, validationResult.ErrorMessage);
                }

                Logger.LogInfo($"{nameof(AzureValidationManager)}::{nameof(ValidateCredentialsAndThrow)} All parameters are valid.");
            }
            else
            {
                throw new Exception($"Expecting credentials of type {typeof(AzureAuthModel).Name}, but found {credentials.GetType().Name}");
            }
        }

        /// <summary>
        /// Verifies that container and blob names are correct.
        /// </summary>
        /// <param name="log">Logger.</param>
        /// <param name="accountName">Account name.</param>
        /// <param name="accountKey">Account key.</param>
        /// <param name="containerName">Container name.</param>
        /// <param name="blobName">Blob name.</param>
        /// <param name="loginRegion">Login region.</param>
        /// <param name="token">Cancellation token.</param>
        /// <returns>Awaitable task.</returns>
        public async Task ValidateContainerAndBlobNameAndThrow(ILog log, string accountName, string accountKey, string containerName, string blobName, string loginRegion, CancellationToken token)
        {
            Logger.LogInfo($"{nameof(AzureValidationManager)}::Starting method {nameof(ValidateContainerAndBlobNameAndThrow)}");

            // The start of the call is logged to the instance Logger, but success and failure are
            // logged to the log parameter.
            try
            {
                await AzureValidationHelper.ValidateContainerAndBlobNameAndThrow(log, accountName, accountKey, containerName, blobName, loginRegion, token);

                log.LogInfo($"{nameof(AzureValidationManager)}::Method {nameof(ValidateContainerAndBlobNameAndThrow)}: all parameters are valid.");
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack. The bare throw rethrows the original
                // exception with its stack intact, so the caller sees the exception type
                // unchanged.
                log.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets Standard blob tier.
        /// </summary>
        /// <param name="log">Logger.</param>
        /// <param name="accountName">Account name.</param>
        /// <param name="accountKey">Account key.</param>
        /// <param name="containerName">Container name.</param>
        /// <param name="loginRegion">Login region.</param>
        /// <returns>Awaitable task. Result contains standard access tier.</returns>
        public async Task<AzureStandartBlobTierModel> GetStandardBlobTier(ILog log, string accountName, string accountKey, string containerName, string loginRegion)
        {
            Logger.LogInfo($"{nameof(AzureValidationManager)}::Starting method {nameof(GetStandardBlobTier)}");

            try
            {
                // Unlike the other checks, this call takes no cancellation token, so it runs until
                // the helper returns or fails.
                var result = await AzureValidationHelper.GetStandardBlobTier(log, accountName, accountKey, containerName, loginRegion);

                log.LogInfo($"{nameof(AzureValidationManager)}::Method {nameof(GetStandardBlobTier)}: StandartBlobTier: {result.StandartBlobTierName}.");

                return result;
            }
            catch (Exception ex)
            {
                // The exception is rethrown unchanged so the controller can map its type to a
                // specific error code.
                log.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Checks the access rights to the Azure container and the presence of a file with the path and name specified in the bucket.
        /// </summary>
        /// <param name="log">Link to logger.</param>
        /// <param name="accountName">Account name.</param>
        /// <param name="accountKey">Account key.</param>
        /// <param name="containerName">Container name.</param>
        /// <param name="filePath">File path and name.</param>
        /// <param name="loginRegion">Login region.</param>
        /// <param name="token">Отмена операции.</param>
        /// <returns>Задача валидации.</returns>
        public async Task ValidatePathWithContainerAndThrow(ILog log, string accountName, string accountKey, string containerName, string filePath, string loginRegion, CancellationToken token)
        {
            Logger.LogInfo($"{nameof(AzureValidationManager)}::Starting method {nameof(ValidatePathWithContainerAndThrow)}");

            try
            {
                // The helper signals a missing file or a lack of access by throwing. Reaching the
                // next line means both checks passed.
                await AzureValidationHelper.ValidatePathWithContainerAndThrow(log, accountName, accountKey, containerName, filePath, loginRegion, token);

                Logger.LogInfo($"{nameof(AzureValidationManager)}::{nameof(ValidatePathWithContainerAndThrow)} All parameters are valid.");
            }
            catch (Exception ex)
            {
                log.LogError(ex.Message);
                throw;
            }
        }
    }
}
