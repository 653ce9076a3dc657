/*
 * Checks Azure storage credentials, containers and blobs before transfer work.
 * ValidateCredentialsAsync and the async GetStandardBlobTier overload build a service client and
 * confirm the container exists. They then upload an empty probe blob under a fresh GUID name, read
 * its access tier and, in the first case, can try setting tiers; the probe is deleted afterwards.
 * ValidateCredentialsAsync reports problems as result codes. The two ...AndThrow methods instead
 * throw the typed exceptions from the Exceptions namespace. Every member is static, so calls share
 * no state.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using CloudInteractionManager.AzureInteraction.Exceptions;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.AzureInteraction
{
    public class AzureValidationHelper
    {
        /// <summary>
        /// Always returns a result instead of throwing. A missing container gives
        /// BucketDoesNotExist, a failed probe upload gives ValidationFailed, and a failed tier
        /// change under checkTiering gives AzureAccessTiersAreNotSuppored. A FormatException gives
        /// InvalidCredentials, and any other exception is classified by
        /// AzureCredentialsErrorHandler. blobRef is declared outside the try so that the probe can
        /// still be deleted after a caught error.
        /// </summary>
        public static async Task<AzureCredentialsModelValidationResult> ValidateCredentialsAsync(ILog log, string accountName, string accountKey, string containerName, string region, bool checkUpload, bool checkTiering)
        {
            BlockBlobClient blobRef = null;
            AzureCredentialsModelValidationResult result = null;
            try
            {
                // Any region other than usgovcloudapi, including null or empty, is replaced by
                // windows, so only those two values reach the client factory; for example
                // "usgovcloudapi" is kept and "cn" becomes "windows".
                if (region != AzureRegionTypesEnum.usgovcloudapi.ToString())
                {
                    region = AzureRegionTypesEnum.windows.ToString();
                }
                var accTimeout = new TimeSpan(0, 0, 10);
                var blobClient = AzureStorageHelper.CreateServiceClientWithTimeout(accountName, accountKey, region, accTimeout, 1);

                // Check if Container exists
                var containerRef = blobClient.GetBlobContainerClient(containerName);
                if (!(await containerRef.ExistsAsync()))
                {
                    result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist, $"Container {containerName} does not exist", null);
                }
                else
                {
                    AzureStandartBlobTierModel azureStandartBlobTierModel = null;
                    if (checkUpload || checkTiering)
                    {
                        // The probe name is chosen so that it does not match a blob already in the
                        // container, which keeps the upload and the later delete away from
                        // existing data.
                        GenerateBlobName(containerRef, out _, out blobRef);

                        if (!await TryFileUpload(blobRef))
                        {
                            result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed, $"Uploading to container {containerName} failed", null);
                        }
                        else
                        {
                            // The probe's tier is read right after the upload, before
                            // CheckIfTieringEnabled changes it, so the returned model reflects the
                            // tier the blob was given on upload.
                            var res = await blobRef.GetPropertiesAsync();
                            azureStandartBlobTierModel = GetStandardBlobTier(res.Value.AccessTier);

                            if (checkTiering)
                            {
                                // A failure here overrides the upload success, but the tier model
                                // read above is dropped because the error result carries null.
                                if (!await CheckIfTieringEnabled(blobRef))
                                {
                                    result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.AzureAccessTiersAreNotSuppored, $"Access tiers are not supported for storage account {accountName}", null);
                                }
                            }
                        }
                    }

                    // result is still null only when no check failed; Ok then carries the tier
                    // model, which stays null when neither checkUpload nor checkTiering was set.
                    if (result == null)
                    {
                        result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.Ok, string.Empty, azureStandartBlobTierModel);
                    }
                }
            }
            catch (FormatException)
            {
                result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, "Invalid credentials format", null);
            }
            catch (Exception e)
            {
                result = AzureCredentialsErrorHandler(e);
            }

            // Only non-Ok results are logged; every path above has assigned result by this point.
            if (result.AzureCredentialsModelValidationEnum != CloudReplicatorValidationAndErrorCodes.Ok)
            {
                LogAzureCredentialsError(log, result);
            }

            // Skipped when no probe was created; otherwise it runs after both success and caught
            // errors.
            await DeleteBlobSafe(blobRef);
            return result;
        }

        /// <summary>
        /// Null maps to Unknown for both the name and the id. Otherwise the raw string is kept as
        /// the name, and the id is Hot, Cool or Archive when it matches, else Unknown; for example
        /// "Premium" gives the name "Premium" with the Unknown id.
        /// </summary>
        public static AzureStandartBlobTierModel GetStandardBlobTier(string tier)
        {
            if (tier == null)
            {
                return new AzureStandartBlobTierModel()
                {
                    StandartBlobTierName = AzureStandartBlobTierModel.StandardBlobTier.Unknown.ToString(),
                    StandartBlobTierId = (int)AzureStandartBlobTierModel.StandardBlobTier.Unknown,
                };
            }

            var bTier = (int)AzureStandartBlobTierModel.StandardBlobTier.Unknown;

            // The string is converted to the SDK's AccessTier so that it can be compared with the
            // known tier values.
            if ((AccessTier)tier == AccessTier.Hot)
            {
                bTier = (int)AzureStandartBlobTierModel.StandardBlobTier.Hot;
            }
            else if ((AccessTier)tier == AccessTier.Cool)
            {
                bTier = (int)AzureStandartBlobTierModel.StandardBlobTier.Cool;
            }
            else if ((AccessTier)tier == AccessTier.Archive)
            {
                bTier = (int)AzureStandartBlobTierModel.StandardBlobTier.Archive;
            }

            var azureStandartBlobTierModel = new AzureStandartBlobTierModel()
            {
                StandartBlobTierName = tier,
                StandartBlobTierId = bTier,
            };

            return azureStandartBlobTierModel;
        }

        /// <summary>
        /// Follows the same probe path as ValidateCredentialsAsync, but it uses the default client
        /// without a timeout and passes loginRegion on unchanged. Every failure, including the
        /// missing-container exception thrown below, is logged and turned into an Unknown tier
        /// model.
        /// </summary>
        public static async Task<AzureStandartBlobTierModel> GetStandardBlobTier(ILog log, string accountName, string accountKey, string containerName, string loginRegion)
        {
            BlockBlobClient blobRef = null;

            try
            {
                var blobClient = AzureStorageHelper.CreateServiceClient(accountName, accountKey, loginRegion);
                var containerRef = blobClient.GetBlobContainerClient(containerName);
                if (!(await containerRef.ExistsAsync()))
                {
                    throw new Exception($"Container {containerName} does not exist");
                }

                GenerateBlobName(containerRef, out _, out blobRef);

                // The upload's success flag is ignored; if the upload failed, GetPropertiesAsync
                // finds no blob, throws, and the catch returns Unknown.
                await TryFileUpload(blobRef);
                var result = await blobRef.GetPropertiesAsync();

                return GetStandardBlobTier(result.Value.AccessTier);
            }
            catch (Exception e)
            {
                log.LogError($"GetStandardBlobTier method failed. Message: {e.Message}");
                return new AzureStandartBlobTierModel()
                {
                    StandartBlobTierName = AzureStandartBlobTierModel.StandardBlobTier.Unknown.ToString(),
                    StandartBlobTierId = (int)AzureStandartBlobTierModel.StandardBlobTier.Unknown,
                };
            }
            finally
            {
                // Runs after both the normal return and the catch, so the probe is removed either
                // way; DeleteBlobSafe cannot throw over the return value.
                await DeleteBlobSafe(blobRef);
            }
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing local file. The container check throws
        /// AzureContainerNotFound or, on 403, AzureInvalidCredentialsException. The call returns
        /// normally when no blob has the file's name or that blob is not archived.
        /// </summary>
        public static async Task ValidatePathWithContainerAndThrow(
            ILog log,
            string accountName,
            string accountKey,
            string containerName,
            string filePath,
            string loginRegion,
            CancellationToken token)
        {
            try
            {
                if (!FileHelper.FileExists(filePath))
                {
                    var message = $"File not found. File path: {filePath}";
                    log.LogError(message);
                    throw new FileNotFoundException(message);
                }

                var blobClient = AzureStorageHelper.CreateServiceClient(accountName, accountKey, loginRegion);
                var containerRef = blobClient.GetBlobContainerClient(containerName);
                await CheckContainerExistAndThrow(log, containerRef);
                log.LogInfo("ValidatePathWithContainerAndThrow:: Validation result: Ok");

                // The blob is looked up under the name that FileHelper.GetFileName derives from
                // the local path.
                var blobRef = containerRef.GetBlockBlobClient(FileHelper.GetFileName(filePath));
                if (await blobRef.ExistsAsync())
                {
                    var blobProperties = await blobRef.GetPropertiesAsync();
                    // Only the Archive tier blocks; a Hot or Cool blob with the same name passes.
                    if (blobProperties.Value.AccessTier == AccessTier.Archive)
                    {
                        throw new AzureOperationNotPermittedOnAnArchivedBlobException($"This operation is not permitted on an archived blob. Some blobs in container '{containerName}' are in Archive Access Tier.");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the same container check as above, then throws AzureBlobNotExistException, after
        /// logging, when the named blob is absent.
        /// </summary>
        public static async Task ValidateContainerAndBlobNameAndThrow(ILog log, string accountName, string accountKey, string containerName, string blobName, string loginRegion, CancellationToken token)
        {
            try
            {
                var blobClient = AzureStorageHelper.CreateServiceClient(accountName, accountKey, loginRegion);
                var container = blobClient.GetBlobContainerClient(containerName);
                await CheckContainerExistAndThrow(log, container);

                var blob = container.GetBlockBlobClient(blobName);
                if (!(await blob.ExistsAsync()))
                {
                    log.LogError($"Blob with name '{blobName}' does not exist in container: {containerName}");
                    throw new AzureBlobNotExistException($"Blob with name '{blobName}' does not exist in container: {containerName}");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// When ExistsAsync reports no container, AzureContainerNotFound is thrown inside the try
        /// and the catch rethrows it unchanged, because it is not a RequestFailedException.
        /// </summary>
        private static async Task CheckContainerExistAndThrow(ILog log, BlobContainerClient containerRef)
        {
            try
            {
                if (!(await containerRef.ExistsAsync()))
                {
                    var errMsg = $"Container with name {containerRef.Name} not found";
                    log.LogError(errMsg);
                    throw new AzureContainerNotFound(errMsg);
                }
            }
            catch (Exception e)
            {
                Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

                // The type and status test applies to e itself; the innermost exception only
                // supplies the logged and thrown message.
                if (e is RequestFailedException requestFailedException && requestFailedException.Status == 403)
                {
                    log.LogError(innerMostException.Message);
                    throw new AzureInvalidCredentialsException(innerMostException.Message);
                }

                throw e;
            }
        }

        /// <summary>
        /// Errors are swallowed so that cleanup never replaces a validation result or an exception
        /// already on its way out.
        /// </summary>
        private static async Task DeleteBlobSafe(BlockBlobClient cloudBlob)
        {
            if (cloudBlob is not null)
            {
                try
                {
                    await cloudBlob.DeleteIfExistsAsync();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Uploads a zero-length stream; any exception gives false, which ValidateCredentialsAsync
        /// turns into ValidationFailed.
        /// </summary>
        private static async Task<bool> TryFileUpload(BlockBlobClient blobRef)
        {
            try
            {
                using var ms = new MemoryStream();
                await blobRef.UploadAsync(ms);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Draws GUID names until ExistsAsync reports no blob, so normally one round trip is
        /// enough. .Result blocks the thread, and any error from ExistsAsync arrives wrapped in an
        /// AggregateException.
        /// </summary>
        private static void GenerateBlobName(BlobContainerClient containerRef, out string blobName, out BlockBlobClient blobRef)
        {
            bool isExist;
            do
            {
                blobName = Guid.NewGuid().ToString();
                blobRef = containerRef.GetBlockBlobClient(blobName);
                isExist = blobRef.ExistsAsync().Result;
            } while (isExist);
        }

        /// <summary>
        /// All three tier changes must succeed, in the order Hot, Cool, Archive, for a true result;
        /// the probe is left in Archive and is deleted afterwards.
        /// </summary>
        private static async Task<bool> CheckIfTieringEnabled(BlockBlobClient blobRef)
        {
            // Check if tiering can be set
            try
            {
                await blobRef.SetAccessTierAsync(AccessTier.Hot);
                await blobRef.SetAccessTierAsync(AccessTier.Cool);
                await blobRef.SetAccessTierAsync(AccessTier.Archive);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The first empty field wins, in the order name, key, container; for example, an empty
        /// name together with an empty container reports only the name. region is not checked.
        /// </summary>
        private static AzureCredentialsModelValidationResult CheckCredentialsForEmptines(string accountName, string accountKey, string containerName, string region)
        {
            if (string.IsNullOrEmpty(accountName))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, "Account name must not be empty", null);
            }
            if (string.IsNullOrEmpty(accountKey))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, "Account key must not be empty", null);
            }
            if (string.IsNullOrEmpty(containerName))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist, "Container name is empty", null);
            }

            return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.Ok, "Success", null);
        }

        /// <summary>
        /// A 403 is checked before connection loss, so a refused request reports InvalidCredentials
        /// with the SDK message, even if it could also look like a connection problem.
        /// </summary>
        private static AzureCredentialsModelValidationResult AzureCredentialsErrorHandler(Exception e)
        {
            if (e is RequestFailedException requestFailedException && requestFailedException.Status == 403)
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, e.Message, null);
            }
            else if (ErrorsHelper.DetectConnectionLostException(e))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternerConnectionOrIncorrectServiceURL, "No internet connection or invalid storage account", null);
            }
            else
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed, $"Validation failed: {e.Message}", null);
            }
        }

        private static void LogAzureCredentialsError(ILog logger, AzureCredentialsModelValidationResult result)
        {
            logger.LogError($"Error: {result.AzureCredentialsModelValidationEnum}. Message: " +
                            $"{result.ErrorMessage}. Error code: {result.Code}");
        }
    }
}
