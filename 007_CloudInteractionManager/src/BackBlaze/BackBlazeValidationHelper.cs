/*
 * Checks an account ID, application key and bucket name against the BackBlaze service before they
 * are used. ValidateCredentialsAsync first rejects empty inputs locally. It then builds a
 * BackBlazeOperationsClient, calls Initialize to get the key's capabilities, looks up the bucket
 * and rejects a bucket that has lifecycle rules, turning most failures into a
 * BackBlazeCredentialsModelValidationResult instead of an exception. ValidateCredentialsAndThrow
 * and ValidateKeyExistInBucketAndThrow run the same Initialize and capability check but signal
 * failure by throwing, and the latter also requires a named key to be listed. Each call creates
 * its own client, so calls share no state.
 */
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.BackBlaze;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.BackBlaze.Client;
using CloudInteractionManager.BackBlaze.Exceptions;
using ReplicatorCommon.Exceptions;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// All members are static and the class holds no instance state, so an instance adds nothing.
    /// </summary>
    public class BackBlazeValidationHelper
    {
        /// <summary>
        /// Used as both the result message and the exception message whenever
        /// IsWriteOnlyCapabilities returns true for the key's capabilities.
        /// </summary>
        private const string ReadCapabilitiesAreNotAllowedException = "Current Application Key has Write-Only capabilities. For correct working Read capabilities are required";

        /// <summary>
        /// Checks run in a fixed order and the first failure found is the one reported: an empty
        /// key with a bucket that has rules yields InvalidCredentials without any network call.
        /// Apart from a rethrown CredentialsValidationException, every exception is turned into a
        /// result.
        /// </summary>
        public static async Task<BackBlazeCredentialsModelValidationResult> ValidateCredentialsAsync(
            string accountID,
            string applicationKey,
            string bucketName,
            ILog log)
        {
            try
            {
                var credentialsCheck = CheckCredentialsForEmptines(accountID, applicationKey, bucketName);
                // Any result whose validation enum is not the default value is logged and returned
                // at once, before any client is built or network call is made.
                if (credentialsCheck.BackBlazeCredentialsModelValidationEnum != default)
                {
                    LogBackBlazeModelValidationResult(log, credentialsCheck);
                    return credentialsCheck;
                }

                var client = new BackBlazeOperationsClient(log, accountID, applicationKey, bucketName);
                // Initialize is awaited before the bucket lookup, and the restrictions it returns
                // supply the capabilities tested next.
                var keyRestrictions = await client.Initialize();
                var isWriteOnlyCapabilities = BackBlazeCapabilitiesHelper.IsWriteOnlyCapabilities(keyRestrictions.Allowed.Capabilities);
                // Unlike the emptiness check and the catch paths, this result is returned without
                // being logged.
                if (isWriteOnlyCapabilities)
                {
                    return new BackBlazeCredentialsModelValidationResult(
                        CloudReplicatorValidationAndErrorCodes.BackBlazeWriteOnlyAllowedCapabilities,
                        ReadCapabilitiesAreNotAllowedException);
                }

                var bucket = await client.GetBucketByName(bucketName, CancellationToken.None);

                // A bucket with any lifecycle rule fails with BucketContainsRules, whatever the
                // rule does; this result is also returned unlogged.
                if (bucket.LifecycleRules.Any())
                {
                    var rulesAreNotEmptyResult = new BackBlazeCredentialsModelValidationResult(
                        CloudReplicatorValidationAndErrorCodes.BucketContainsRules,
                        "Bucket " + bucket.BucketName + " contains rules");

                    return rulesAreNotEmptyResult;
                }

                // Ok is returned here with an empty message, whereas the local emptiness check
                // pairs Ok with "Success".
                return new BackBlazeCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.Ok, string.Empty);
            }
            catch (HttpRequestException connectionEx)
            {
                // The innermost exception's message is reported, not the message of the wrapping
                // HttpRequestException.
                var innerMost = ErrorsHelper.GetInnerMostExceptionOrSelf(connectionEx);

                if (innerMost.HResult == 6)
                {
                    var errorResult = new BackBlazeCredentialsModelValidationResult(
                        CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                        innerMost.Message);

                    LogBackBlazeModelValidationResult(log, errorResult);
                    return errorResult;
                }

                var serverConnectionErrorResult = new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                    innerMost.Message);

                LogBackBlazeModelValidationResult(log, serverConnectionErrorResult);
                return serverConnectionErrorResult;
            }
            catch (BackBlazeBucketNotFoundException ex)
            {
                var errorResult = new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
                    ex.Message);

                LogBackBlazeModelValidationResult(log, errorResult);
                return errorResult;
            }
            catch (BackBlazeUnauthorizedException ex)
            {
                // Unauthorized and bad-token errors both map to InvalidCredentials, so callers
                // cannot tell them apart from the result code.
                var errorResult = new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
                    ex.Message);

                LogBackBlazeModelValidationResult(log, errorResult);
                return errorResult;
            }
            catch (BackBlazeBadAuthTokenException ex)
            {
                var errorResult = new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
                    ex.Message);

                LogBackBlazeModelValidationResult(log, errorResult);
                return errorResult;
            }
            catch (BackBlazeServerConnectionErrorException ex)
            {
                // Server connection errors and bad gateway (HTTP 502) responses are both reported
                // the same way as a missing internet connection.
                var errorResult = new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                    ex.Message);

                LogBackBlazeModelValidationResult(log, errorResult);
                return errorResult;
            }
            catch (BackBlazeBadGatewayException ex)
            {
                var errorResult = new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                    ex.Message);

                LogBackBlazeModelValidationResult(log, errorResult);
                return errorResult;
            }
            catch (CredentialsValidationException ex)
            {
                // Logged, then rethrown with throw; so the original stack trace is kept. C#
                // rejects this clause if it is placed after the catch-all Exception clause.
                log.LogError($"Error type: {ex.GetType().Name}. Validation code: {ex.ValidationResult.Code}." +
                    $"Error message: {ex.Message}");

                throw;
            }
            catch (Exception ex)
            {
                // Anything not matched above is logged at info level with both the outer and the
                // innermost type and message. It is then reported as NoInternetConnection using
                // the outer message, not the innermost one as in the HttpRequestException branch.
                log.LogInfo("BackBlazeValidationHelper::ValidateCredentialsAsync. Exception type: " + ex.GetType().Name + ". Message: " + ex.Message +
                    ". Inner most: " + ErrorsHelper.GetInnerMostExceptionOrSelf(ex).GetType().Name + ". Message: " + ErrorsHelper.GetInnerMostExceptionOrSelf(ex).Message);

                return new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                    ex.Message);
            }
        }

        /// <summary>
        /// Throwing counterpart of the network part of ValidateCredentialsAsync. It skips the
        /// emptiness check and the lifecycle rule check, and lets every exception from the client
        /// reach the caller unchanged.
        /// </summary>
        public static async Task ValidateCredentialsAndThrow(ILog log, string accountId, string applicationKey, string bucketName)
        {
            try
            {
                var client = new BackBlazeOperationsClient(log, accountId, applicationKey, bucketName);
                var keyRestrictions = await client.Initialize();
                var isWriteOnlyCapabilities = BackBlazeCapabilitiesHelper.IsWriteOnlyCapabilities(keyRestrictions.Allowed.Capabilities);
                if (isWriteOnlyCapabilities)
                {
                    throw new CredentialsValidationException(
                        new BackBlazeCredentialsModelValidationResult(
                            CloudReplicatorValidationAndErrorCodes.BackBlazeWriteOnlyAllowedCapabilities,
                            ReadCapabilitiesAreNotAllowedException),
                            ReadCapabilitiesAreNotAllowedException);
                }

                // The returned bucket is discarded; only an exception from the lookup affects the
                // outcome.
                await client.GetBucketByName(bucketName, CancellationToken.None);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Fails by throwing: CredentialsValidationException for a write-only key,
        /// BackBlazeBucketKeyNotFoundException when the listing returns no files, and whatever the
        /// client throws otherwise. The token reaches only the listing call, because Initialize
        /// takes none.
        /// </summary>
        public static async Task ValidateKeyExistInBucketAndThrow(
            string accountID,
            string applicationKey,
            string bucketName,
            string filePath,
            ILog log,
            CancellationToken cancellationToken)
        {
            var client = new BackBlazeOperationsClient(log, accountID, applicationKey, bucketName);
            var keyRestrictions = await client.Initialize();
            var isWriteOnlyCapabilities = BackBlazeCapabilitiesHelper.IsWriteOnlyCapabilities(keyRestrictions.Allowed.Capabilities);
            if (isWriteOnlyCapabilities)
            {
                throw new CredentialsValidationException(
                    new BackBlazeCredentialsModelValidationResult(
                        CloudReplicatorValidationAndErrorCodes.BackBlazeWriteOnlyAllowedCapabilities,
                        ReadCapabilitiesAreNotAllowedException),
                    ReadCapabilitiesAreNotAllowedException);
            }

            // Only the name that FileHelper.GetFileName extracts from filePath is searched for and
            // shown in the error message.
            var fileName = Common.Helpers.FileHelper.GetFileName(filePath);
            var result = await client.GetListOfFilesInBucket(bucketName, fileName, null, 1, cancellationToken);
            // Only emptiness is tested here; the returned entries are not compared with fileName.
            if (!result.Files.Any())
            {
                throw new BackBlazeBucketKeyNotFoundException($"Key '{fileName}' was not found in bucket '{bucketName}'");
            }
        }

        /// <summary>
        /// Tests the account, then the key, then the bucket, returning on the first failure, so an
        /// empty account and an empty bucket give InvalidCredentials with "Account name must not be
        /// empty". Null and "" both fail, while whitespace such as " " passes. An empty bucket name
        /// maps to BucketDoesNotExist, not InvalidCredentials.
        /// </summary>
        private static BackBlazeCredentialsModelValidationResult CheckCredentialsForEmptines(
            string accountName,
            string accountKey,
            string containerName)
        {
            if (String.IsNullOrEmpty(accountName))
            {
                return new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
                    "Account name must not be empty");
            }

            if (String.IsNullOrEmpty(accountKey))
            {
                return new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
                    "Account key must not be empty");
            }

            if (String.IsNullOrEmpty(containerName))
            {
                return new BackBlazeCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
                    "Bucket name is empty");
            }

            return new BackBlazeCredentialsModelValidationResult(
                CloudReplicatorValidationAndErrorCodes.Ok,
                "Success");
        }

        private static void LogBackBlazeModelValidationResult(ILog logger, BackBlazeCredentialsModelValidationResult result)
        {
            // Always logs at error level, showing the validation enum, message and code together.
            logger.LogError($"Error: {result.BackBlazeCredentialsModelValidationEnum}. Message: " +
                $"{result.ErrorMessage}. Error code: {result.Code}");
        }
    }
}
