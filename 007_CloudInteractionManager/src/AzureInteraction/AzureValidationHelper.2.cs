/*
 * Checks Azure storage access by making real calls. Each method builds a service client and
 * confirms the container exists. For credential and tier checks it then writes an empty probe
 * block blob under a fresh GUID name, works with that blob, and deletes it in a finally block.
 * ValidateCredentialsAsync turns failures into result codes and logs them, while
 * GetStandardBlobTier logs the error and returns an Unknown tier. The two AndThrow methods raise
 * typed exceptions instead, and CheckContainerExistAndThrow maps an HTTP 403 to
 * AzureInvalidCredentialsException. All members are static and the class holds no state.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using CloudInteractionManager.AzureInteraction.Exceptions;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.Azure;

namespace CloudInteractionManager.AzureInteraction
{
    public class AzureValidationHelper
    {
        /// <summary>
        /// The order Unknown, Hot, Cool, Archive gives enum values 0 to 3, which match the literal
        /// ids GetStandardBlobTier assigns, so reordering the enum would break that match.
        /// </summary>
        public enum StandardBlobTier
        {
            Unknown,
            Hot,
            Cool,
            Archive
        }

        /// <summary>
        /// Steps run in a fixed order, and the first failing step returns its code: empty fields,
        /// container exists, probe upload, tier change. Each step relies on the one before it,
        /// since the upload needs the container and the tier test needs the uploaded blob; Ok with
        /// an empty message comes back only when all of them pass.
        /// </summary>
        public static async Task<AzureCredentialsModelValidationResult> ValidateCredentialsAsync(ILog log, string accountName, string accountKey, string containerName, string region)
        {
            // Declared outside the try so the finally can delete the probe; if a failure comes
            // before GenerateBlobName it stays null, and DeleteBlobSafe swallows the resulting
            // exception.
            BlockBlobClient blobRef = null;
            string blobName = null;
            try
            {
                // The region argument is not checked here, because CheckCredentialsForEmptines
                // ignores it.
                AzureCredentialsModelValidationResult checkForEmptynesResult = CheckCredentialsForEmptines(accountName, accountKey, containerName, region);
                if (checkForEmptynesResult.AzureCredentialsModelValidationEnum != CloudReplicatorValidationAndErrorCodes.Ok)
                {
                    LogAzureCredentialsError(log, checkForEmptynesResult);
                    return checkForEmptynesResult;
                }

                // Any region other than usgovcloudapi, including null or empty, is replaced by
                // windows before the client is built.
                if (region != AzureRegionTypesEnum.usgovcloudapi.ToString())
                {
                    region = AzureRegionTypesEnum.windows.ToString();
                }

                BlobServiceClient blobClient = AzureStorageHelper.CreateServiceClient(accountName, accountKey, region);
                BlobContainerClient container = blobClient.GetBlobContainerClient(containerName);

                // A missing container returns BucketDoesNotExist without probing, while an
                // exception raised here goes to the catch blocks below.
                if (!await container.ExistsAsync())
                {
                    AzureCredentialsModelValidationResult result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist, "Container " + containerName + " does not exist");
                    LogAzureCredentialsError(log, result);
                    return result;
                }

                GenerateBlobName(container, out blobName, out blobRef);

                // TryFileUpload hides the cause of a failure, so any upload error, including
                // missing write rights, reports ValidationFailed.
                if (!await TryFileUpload(blobRef))
                {
                    AzureCredentialsModelValidationResult result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed, "Uploading to container " + containerName + " failed");
                    LogAzureCredentialsError(log, result);
                    return result;
                }

                if (!await CheckIfTieringEnabled(blobRef))
                {
                    AzureCredentialsModelValidationResult result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.AzureAccessTiersAreNotSuppored, "Access tiers are not supported for storage account " + accountName);
                    LogAzureCredentialsError(log, result);
                    return result;
                }

                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.Ok, string.Empty);
            }
            catch (FormatException)
            {
                AzureCredentialsModelValidationResult result = new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, "Invalid credentials format");
                LogAzureCredentialsError(log, result);
                return result;
            }
            catch (Exception e)
            {
                // Unlike the other failure paths, this one returns the mapped result without
                // logging it.
                return AzureCredentialsErrorHandler(e);
            }
            finally
            {
                // Runs on every return path, including the early returns made before any probe
                // blob exists.
                await DeleteBlobSafe(blobRef);
            }
        }

        /// <summary>
        /// Never lets an exception escape, because every exception is caught and logged. The model
        /// starts as Unknown with id 0 and changes only when the probe blob reports a tier.
        /// loginRegion is used as given. The upload result is ignored: if the upload fails, reading
        /// properties of the absent blob throws and the model stays Unknown.
        /// </summary>
        public static async Task<AzureStandartBlobTierModel> GetStandardBlobTier(ILog log, string accountName, string accountKey, string containerName, string loginRegion)
        {
            BlockBlobClient blobRef = null;
            AzureStandartBlobTierModel model = new AzureStandartBlobTierModel() { StandartBlobTierName = StandardBlobTier.Unknown.ToString(), StandartBlobTierId = 0 };

            try
            {
                BlobServiceClient blobClient = AzureStorageHelper.CreateServiceClient(accountName, accountKey, loginRegion);
                BlobContainerClient container = blobClient.GetBlobContainerClient(containerName);

                if (!await container.ExistsAsync())
                {
                    throw new Exception("Container " + containerName + " does not exist");
                }

                string blobName;
                GenerateBlobName(container, out blobName, out blobRef);

                await TryFileUpload(blobRef);
                var accessTier = (await blobRef.GetPropertiesAsync()).Value.AccessTier;

                // Any tier other than Hot, Cool or Archive keeps its string name but leaves the id
                // at 0.
                if (accessTier != null)
                {
                    model.StandartBlobTierName = accessTier.ToString();
                    if (accessTier == AccessTier.Hot)
                    {
                        model.StandartBlobTierId = 1;
                    }
                    else if (accessTier == AccessTier.Cool)
                    {
                        model.StandartBlobTierId = 2;
                    }
                    else if (accessTier == AccessTier.Archive)
                    {
                        model.StandartBlobTierId = 3;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, and the caller still receives a model, Unknown/0
                // unless the tier was already filled in.
                log.LogError("GetStandardBlobTier method failed. Message: " + e.Message);
            }
            finally
            {
                await DeleteBlobSafe(blobRef);
            }

            return model;
        }

        /// <summary>
        /// Three checks, each ending in an exception on failure: the local file must exist, the
        /// container must exist (a 403 becomes AzureInvalidCredentialsException), and a blob
        /// already stored under the file's name must not be in the Archive tier. The catch rethrows
        /// unchanged, preserving the original stack.
        /// </summary>
        public static async Task ValidatePathWithContainerAndThrow(ILog log, string accountName, string accountKey, string containerName, string filePath, string loginRegion, CancellationToken token)
        {
            try
            {
                if (!FileHelper.FileExists(filePath))
                {
                    string errMsg = $"File not found. File path: {filePath}";
                    log.LogError(errMsg);
                    throw new FileNotFoundException(errMsg);
                }

                BlobServiceClient blobClient = AzureStorageHelper.CreateServiceClient(accountName, accountKey, loginRegion);
                BlobContainerClient containerRef = blobClient.GetBlobContainerClient(containerName);

                await CheckContainerExistAndThrow(log, containerRef);

                log.LogInfo($"ValidatePathWithContainerAndThrow:: Validation result: Ok");

                // The blob is looked up under the name FileHelper.GetFileName returns for the
                // path, so only a blob at that exact name is checked.
                var blob = containerRef.GetBlockBlobClient(FileHelper.GetFileName(filePath));
                if (blob.ExistsAsync().Result)
                {
                    // Only Archive fails; a missing blob, or one in any other tier, passes.
                    if ((await blob.GetPropertiesAsync()).Value.AccessTier == AccessTier.Archive)
                    {
                        string gtMSG = $"This operation is not permitted on an archived blob. Some blobs in container '{containerName}' are in Archive Access Tier.";
                        throw new AzureOperationNotPermittedOnAnArchivedBlobException(gtMSG);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The container check comes first, so a missing container or a 403 surfaces before the
        /// blob lookup. A missing blob is logged and raised as AzureBlobNotExistException.
        /// </summary>
        public static async Task ValidateContainerAndBlobNameAndThrow(ILog log, string accountName, string accountKey, string containerName, string blobName, string loginRegion, CancellationToken token)
        {
            try
            {
                BlobServiceClient blobClient = AzureStorageHelper.CreateServiceClient(accountName, accountKey, loginRegion);
                BlobContainerClient container = blobClient.GetBlobContainerClient(containerName);

                await CheckContainerExistAndThrow(log, container);

                var blob = container.GetBlockBlobClient(blobName);
                if (!await blob.ExistsAsync())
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
        /// Converts a 403 from the existence call into AzureInvalidCredentialsException carrying
        /// the innermost message; every other exception, including its own not-found exception, is
        /// rethrown.
        /// </summary>
        private static async Task CheckContainerExistAndThrow(ILog log, BlobContainerClient containerRef)
        {
            try
            {
                bool containerExist = await containerRef.ExistsAsync();
                if (!containerExist)
                {
                    string errMsg = $"Container with name {containerRef.Name} not found";
                    log.LogError(errMsg);
                    throw new AzureContainerNotFound(errMsg);
                }
            }
            catch (Exception e)
            {
                var innerMostMessage = ErrorsHelper.GetInnerMostExceptionOrSelf(e).Message;

                // AzureContainerNotFound thrown above also lands in this catch, fails this test
                // and is rethrown by the final line.
                if (e is RequestFailedException requestFailedException && requestFailedException.Status == 403)
                {
                    log.LogError(innerMostMessage);
                    throw new AzureInvalidCredentialsException(innerMostMessage);
                }

                throw e;
            }
        }

        /// <summary>
        /// Swallows every exception, including the one from a null client, so cleanup in a finally
        /// never replaces the caller's result or exception.
        /// </summary>
        private static async Task DeleteBlobSafe(BlockBlobClient cloudBlob)
        {
            try
            {
                await cloudBlob.DeleteIfExistsAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uploads an empty stream, so the probe blob has zero length, and any exception is
        /// reported as false.
        /// </summary>
        private static async Task<bool> TryFileUpload(BlockBlobClient blobRef)
        {
            try
            {
                await blobRef.UploadAsync(new MemoryStream());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //In case somehow there will be blob with uploaded part inside, we have to generate safe name
        private static void GenerateBlobName(BlobContainerClient containerRef, out string blobName, out BlockBlobClient blobRef)
        {
            bool exists;

            // Retries with a new GUID until the name is free, so the probe never overwrites an
            // existing blob and the later delete never removes one.
            do
            {
                blobName = Guid.NewGuid().ToString();
                blobRef = containerRef.GetBlockBlobClient(blobName);
                exists = blobRef.ExistsAsync().Result;
            } while (exists);
        }


        /// <summary>
        /// Moves the probe blob through Hot, Cool and Archive, and any failure among the three
        /// calls means false. Leaving the blob in Archive is harmless because the caller's finally
        /// deletes it.
        /// </summary>
        private static async Task<bool> CheckIfTieringEnabled(BlockBlobClient blobRef)
        {
            try
            {
                await blobRef.SetAccessTierAsync(Azure.Storage.Blobs.Models.AccessTier.Hot);
                await blobRef.SetAccessTierAsync(Azure.Storage.Blobs.Models.AccessTier.Cool);
                await blobRef.SetAccessTierAsync(Azure.Storage.Blobs.Models.AccessTier.Archive);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fields are checked in order and the first empty one wins; for example, with both name
        /// and key empty the message is about the account name. Unlike the final Ok result, this Ok
        /// carries the message "Success".
        /// </summary>
        private static AzureCredentialsModelValidationResult CheckCredentialsForEmptines(string accountName, string accountKey, string containerName, string region)
        {
            if (string.IsNullOrEmpty(accountName))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, "Account name must not be empty");
            }

            if (string.IsNullOrEmpty(accountKey))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, "Account key must not be empty");
            }

            if (string.IsNullOrEmpty(containerName))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist, "Container name is empty");
            }

            return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.Ok, "Success");
        }

        /// <summary>
        /// The order matters: a 403 is mapped first, then connection-loss detection, then a generic
        /// failure that carries the exception message.
        /// </summary>
        private static AzureCredentialsModelValidationResult AzureCredentialsErrorHandler(Exception e)
        {
            if (e is RequestFailedException requestFailedException && requestFailedException.Status == 403)
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, e.Message);
            }

            if (ErrorsHelper.DetectConnectionLostException(e))
            {
                return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection, "No internet connection or invalid storage account");
            }

            return new AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed, "Validation failed: " + e.Message);
        }

        /// <summary>
        /// Puts the enum, the message and the numeric code into one error line.
        /// </summary>
        private static void LogAzureCredentialsError(ILog logger, AzureCredentialsModelValidationResult result)
        {
            logger.LogError($"Error: {result.AzureCredentialsModelValidationEnum}. Message: " + $"{result.ErrorMessage}. Error code: {result.Code}");
        }
    }
}
