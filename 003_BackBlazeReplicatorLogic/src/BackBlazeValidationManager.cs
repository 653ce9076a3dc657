/*
 * Validates a BackBlaze account id, application key and bucket through BackBlazeValidationHelper,
 * either returning the result as data or turning it into exceptions. It also reports the service's
 * database version, application version and uptime. The constructor stores the configuration in a
 * static property of BackBlazeOperationsClient, so all clients share it and the most recently
 * constructed manager sets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using BackBlazeReplicatorLogic.Exceptions;
using CloudInteractionManager.BackBlaze;
using CloudInteractionManager.BackBlaze.Client;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.BackBlaze;
using DataAccessLayer;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;

namespace BackBlazeReplicatorLogic
{
    /// <summary>
    /// Checks BackBlaze credentials, key capabilities and bucket through BackBlazeValidationHelper.
    /// </summary>
    public class BackBlazeValidationManager : IValidationManager
    {
        /// <summary>
        /// Captured once in the constructor; Uptime subtracts it from the current local time.
        /// </summary>
        private DateTime startTime;

        public BackBlazeValidationManager(ILog logger, IConfiguration configuration)
        {
            Logger = logger;
            startTime = DateTime.Now;
            // The BackBlaze clients read the optional authorize address setting from this configuration.
            BackBlazeOperationsClient.Configuration = configuration;
        }

        public string DatabaseVersion => DALHelper.GetDatabaseVersion().ToString();

        /// <summary>
        /// Read from the entry assembly's informational version attribute, so it reports the host
        /// application's version, not this library's.
        /// </summary>
        public string Version => Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        public TimeSpan Uptime => DateTime.Now - startTime;

        public ILog Logger { get; set; }

        /// <summary>
        /// Returns the helper's result as it is, failure codes included; only credentials of
        /// another type throw.
        /// </summary>
        public async Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
        {
            if (credentials is BackBlazeAuthModel backBlazeCredentials)
            {
                return await BackBlazeValidationHelper.ValidateCredentialsAsync(backBlazeCredentials.AccountID,
                    backBlazeCredentials.ApplicationKey, backBlazeCredentials.BucketName, Logger);
            }

            throw new Exception("Expecting credentials of type " + typeof(BackBlazeAuthModel).Name + ", but found " + credentials.GetType().Name);
        }

        /// <summary>
        /// Throws NoInternetConnectionException when the service cannot be reached and
        /// BackBlazeCredentialsValidationException for any other failed check. Lifecycle rules in the
        /// bucket fail only when the parameters do not allow them.
        /// </summary>
        public void ValidateCredentialsAndThrow(AuthModelBase credentials, ValidationParamsBase validationParams, ILog log)
        {
            // Both type checks throw a plain Exception rather than a validation exception, so a
            // type mismatch reaches the caller as a general failure.
            if (!(credentials is BackBlazeAuthModel))
            {
                throw new Exception("Expecting credentials of type " + typeof(BackBlazeAuthModel).Name + ", but found " + credentials.GetType().Name);
            }

            if (!(validationParams is BackBlazeValidationParams))
            {
                throw new Exception("Expecting validation params of type " + typeof(BackBlazeValidationParams).Name + ", but found " + validationParams.GetType().Name);
            }

            var backBlazeCredentials = (BackBlazeAuthModel)credentials;
            var allowRulesInBucket = ((BackBlazeValidationParams)validationParams).AllowRulesInBucket;

            // Result blocks until the asynchronous check ends, and a failure inside it arrives
            // wrapped in AggregateException. The helper writes to the passed log, while this
            // class's Logger writes the summary lines.
            var result = BackBlazeValidationHelper.ValidateCredentialsAsync(backBlazeCredentials.AccountID,
                backBlazeCredentials.ApplicationKey, backBlazeCredentials.BucketName, log).Result;

            Logger.LogInfo($"{nameof(BackBlazeValidationManager)}::Start validation of cloud parameters. Result: {result.BackBlazeCredentialsModelValidationEnum}");

            // The checks run in a fixed order: a lost connection is reported first, then rules in
            // the bucket may be accepted, then any code other than Ok fails. For example,
            // BucketContainsRules returns normally when AllowRulesInBucket is true and throws
            // BackBlazeCredentialsValidationException when it is false.
            if (result.BackBlazeCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
            {
                throw new NoInternetConnectionException(result.ErrorMessage);
            }

            if (result.BackBlazeCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketContainsRules && allowRulesInBucket)
            {
                Logger.LogInfo($"{nameof(BackBlazeValidationManager)}::{nameof(ValidateCredentialsAndThrow)} All parameters are valid. Bucket rules are allowed.");
                return;
            }

            if (result.BackBlazeCredentialsModelValidationEnum != CloudReplicatorValidationAndErrorCodes.Ok)
            {
                throw new BackBlazeCredentialsValidationException(result, result.ErrorMessage);
            }

            Logger.LogInfo($"{nameof(BackBlazeValidationManager)}::{nameof(ValidateCredentialsAndThrow)} All parameters are valid.");
        }

        /// <summary>
        /// BackBlaze B2 has no endpoint regions to choose from: the list is empty.
        /// </summary>
        public List<EndpointRegionModel> GetEndpointRegions()
        {
            return new List<EndpointRegionModel>();
        }
    }
}
