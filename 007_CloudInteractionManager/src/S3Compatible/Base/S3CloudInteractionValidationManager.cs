/*
 * Validates local paths and S3-compatible cloud state before transfers: it checks that local files
 * and download directories exist, that buckets and keys exist (through listing calls), that
 * credential fields are filled in, whether Glacier is reachable, what region a bucket is in, and
 * whether a multipart upload is permitted (through a throwaway upload). Subclasses supply the
 * client managers, the bucket- and key-not-found exceptions and S3 error handling. The constructor
 * calls both abstract initializers, so subclass overrides run before the subclass constructor
 * body. Probe methods turn any failure into false, while their throwing counterparts let the
 * exception propagate.
 */
using Amazon.S3;
using Amazon.Glacier;
using Amazon.S3.Model;
using Amazon.S3.Util;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net.Http;
using Common;
using Common.Interfaces;
using Common.Helpers;
using Common.Models.S3Compatible;
using ReplicatorCommon.Exceptions;
using System.Threading.Tasks;
using Amazon.Runtime;
using CloudInteractionManager.Interfaces;
using ILogger = Common.Interfaces.ILog;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.S3Compatible.Base
{
    public abstract class S3CloudInteractionValidationManager
    {
        protected ILogger logger;
        protected IConfiguration configuration;

        /// <summary>
        /// Supplied by the subclass; only the Glacier probe reads it here, so the initializers must
        /// set it before that probe runs.
        /// </summary>
        protected abstract IS3ClientManager S3ClientManager { get; set; }
        protected abstract IRegionEndpointManager RegionEndpointManager { get; set; }

        protected abstract void InitializeRegionEndpointManager();

        protected abstract void InitializeS3Client();

        /// <summary>
        /// Callers write "throw ThrowBucketNotFoundException(...)", so an implementation may return
        /// the exception for the caller to throw or throw it directly.
        /// </summary>
        protected abstract Exception ThrowBucketNotFoundException(string errorMessage);

        protected abstract Exception ThrowBucketKeyNotFoundException(string errorMessage);
        /// <summary>
        /// If an implementation returns without throwing, the listing result stays null and the
        /// calling method ends by reporting the key as not found.
        /// </summary>
        protected abstract void HandleAmazonS3Exception(AmazonS3Exception e);

        public abstract Task<S3CredentialsModelValidationResult> ValidateCredentialsAsync(string accessKey, string secretKey, string region, string bucket, string serviceURL,
            string signatureVersion = null);

        protected S3CloudInteractionValidationManager(ILogger logger, IConfiguration configuration)
        {
            this.logger = logger;
            this.configuration = configuration;

            // The region endpoint manager is initialized before the S3 client.
            InitializeRegionEndpointManager();
            InitializeS3Client();
        }

        public virtual async Task ValidateFilePathAndBucketsAsync(IAmazonS3 s3Client, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            // The local file is checked before any network call, so a missing file fails fast
            // without contacting the cloud.
            if (!FileHelper.FileExists(filePath))
            {
                throw new FileNotFoundException($"File with path : {filePath} was not find.");
            }

            logger.LogInfo("S3CloudInteractionValidationManager::CheckIfBucketExistAsync method started for file: " + filePath);
            await CheckIfBucketExistAsync(s3Client, bucketName, cancellationToken);
            logger.LogInfo("S3CloudInteractionValidationManager::CheckIfBucketExistAsync method finished for file: " + filePath);
        }

        public virtual async Task CheckIfBucketExistAsync(IAmazonS3 s3Client, string bucketName, CancellationToken cancellationToken)
        {
            // Bucket names are compared with ordinal, case-sensitive string equality against the
            // buckets returned by ListBuckets.
            ListBucketsResponse response = await s3Client.ListBucketsAsync(new ListBucketsRequest(), cancellationToken);
            if (response.Buckets.All(s => s.BucketName != bucketName))
                throw ThrowBucketNotFoundException($"Bucket with name '{bucketName}' was not found.");
        }

        public async Task ValidateKeyNameAndBucketAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            // The key lookup runs before the bucket check, so a missing bucket usually surfaces
            // first as an S3 error from the object listing; the returned size is discarded.
            await GetFileSizeFromCloudAsync(s3Client, bucketName, keyName, cancellationToken);
            await CheckIfBucketExistAsync(s3Client, bucketName, cancellationToken);
        }

        protected void LogValidationException(Exception e)
        {
            // Computed up front but only used by the fallback branch at the end.
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            // S3 errors are logged with their response body and codes, and no inner exception is
            // examined.
            if (e is AmazonS3Exception error)
            {
                logger.LogError($"Exception type: {error.GetType().Name}.");
                logger.LogError($"Response body: {error.ResponseBody}.");
                logger.LogError($"ErrorCode: {error.ErrorCode}, StatusCode: {error.StatusCode}");
                logger.LogError($"Error message: {error.Message}");

                return;
            }

            if (e is HttpRequestException httpException)
            {
                logger.LogError($"Error type: {httpException.GetType().Name}. Error message: {httpException.Message}");
                
                // Only the direct inner exception is logged here, despite the "inner most" wording
                // in the messages.
                if (httpException.InnerException != null)
                {
                    logger.LogError($"Inner most exception type:{httpException.InnerException.GetType().Name}");
                    logger.LogError($"Inner most exception message: {httpException.InnerException.Message}");
                }

                return;
            }

            logger.LogError($"Exception type: {innerMostException.GetType().Name}");
            logger.LogError($"Exception message: {innerMostException.Message}");
            logger.LogError($"Exception Hresult: {innerMostException.HResult}");
        }

        public virtual async Task<long> GetFileSizeFromCloudAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            ListObjectsResponse objectList = null;
            try
            {
                // Prefix matching also returns longer keys, e.g. "a.txt" lists both "a.txt" and
                // "a.txt.bak"; the exact match is filtered below.
                objectList = await s3Client.ListObjectsAsync(new ListObjectsRequest{ BucketName = bucketName, Prefix = keyName }, cancellationToken);
            }
            catch (AmazonS3Exception e)
            {
                HandleAmazonS3Exception(e);
            }

            // Keys are unique within a bucket, so at most one object matches, and SingleOrDefault
            // does not throw here.
            var file = objectList?.S3Objects.SingleOrDefault(s => s.Key == keyName);
            if (file != null)
            {
                return file.Size;
            }

            throw ThrowBucketKeyNotFoundException($"File with key '{keyName}' wasn't found in bucket '{bucketName}'.");
        }

        public async Task CheckIfKeyExist(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            ListObjectsResponse objectList = null;
            try
            {
                // Same listing as in GetFileSizeFromCloudAsync, but this version also maps lost
                // connections to NoInternetConnectionException.
                objectList = await s3Client.ListObjectsAsync(new ListObjectsRequest{ BucketName = bucketName, Prefix = keyName }, cancellationToken);
            }
            catch (AmazonS3Exception e)
            {
                HandleAmazonS3Exception(e);
            }
            catch (Exception ex)
            {
                // Other non-S3 exceptions are caught without rethrowing, which leaves objectList
                // null, so they end in the key-not-found exception below.
                if (ErrorsHelper.DetectConnectionLostException(ex))
                {
                    throw new NoInternetConnectionException(ErrorsHelper.GetInnerMostExceptionOrSelf(ex).Message);
                }
            }

            var keys = objectList?.S3Objects.Select(s => s.Key).ToList();
            // A null listing and a listing without the exact key are treated the same way.
            if (keys == null || !keys.Contains(keyName))
                throw ThrowBucketKeyNotFoundException($"Key name '{keyName}' not exist in bucket '{bucketName}'");
        }

        /// <summary>
        /// Checks run in a fixed order and the first empty field throws; each branch except the
        /// access-key branch logs before throwing.
        /// </summary>
        public virtual void CheckCredentilasForEmptiness(string accessKey, string secretKey, string bucket, string loginRegion)
        {
            if (string.IsNullOrEmpty(accessKey))
            {
                throw new CredentialsValidationException(new S3CompatibleCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed, string.Empty, string.Empty)
                    , "Access key is not supplied");
            }

            if (string.IsNullOrEmpty(secretKey))
            {
                var exception = new CredentialsValidationException(new S3CompatibleCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed, string.Empty, string.Empty) 
                    , "Secret key is not supplied"); 
                LogCredentialslValidationResult(logger, exception);

                throw exception;
            }

            if (string.IsNullOrEmpty(bucket))
            {
                var exception = new CredentialsValidationException(new S3CompatibleCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                    string.Empty, string.Empty), "Bucket name is not supplied");
                LogCredentialslValidationResult(logger, exception);

                throw exception;
            }

            if (string.IsNullOrEmpty(loginRegion))
            {
                // A missing region carries the S3InvalidRegion code, while the other fields use
                // ValidationFailed.
                var exception = new CredentialsValidationException(new S3CompatibleCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.S3InvalidRegion,
                     string.Empty, string.Empty), "Login region is not supplied");
                LogCredentialslValidationResult(logger, exception);

                throw exception;
            }
        }

        public void ValidateDownloadPath(string downloadPath)
        {
            // Only the parent directory is checked; whether the file itself exists is not tested.
            var downloadDirectory = FileHelper.GetDirectoryName(downloadPath);
            if (!Directory.Exists(downloadDirectory))
            {
                var errorMessage = $"Download directory not exist. Invalid download path: '{downloadDirectory}'";
                logger.LogError(errorMessage);
                throw new DirectoryNotFoundException(errorMessage);
            }
        }

        /// <summary>
        /// Any exception while creating the Glacier client or listing vaults yields false; the
        /// client is disposed in every case.
        /// </summary>
        protected async Task<bool> IsRetentionToGlacierAvailable(S3AuthModelBase authModel)
        {
            IAmazonGlacier glacierClient = null;

            try
            {
                glacierClient = this.S3ClientManager.CreateGlacierClient(authModel, "");
                await glacierClient.ListVaultsAsync(default(CancellationToken));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                glacierClient?.Dispose();
            }
        }

        /// <summary>
        /// Returns false with region left null on any failure, including the AggregateException
        /// that .Result raises when the async call faults.
        /// </summary>
        protected bool GetBucketLocation(IAmazonS3 s3Client, string bucketName, out S3Region region)
        {
            region = null;
            try
            {
                var regionReq = new GetBucketLocationRequest
                {
                    BucketName = bucketName
                };

                // Blocks synchronously on the async call and passes no cancellation token.
                var regionRes = s3Client.GetBucketLocationAsync(regionReq).Result;
                region = regionRes.Location;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Boolean probe: every failure of the test upload, whatever its type, becomes false.
        /// </summary>
        protected async Task<bool> TryMultipartUpload(IAmazonS3 s3Client, string bucket)
        {
            try
            {
                await this.UploadFileAndThrow(s3Client, bucket);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The bare throw rethrows the original exception with its stack trace, so callers see the
        /// real S3 or IO error.
        /// </summary>
        protected async Task TryMultipartUploadAndThrow(IAmazonS3 s3Client, string bucket)
        {
            try
            {
                await this.UploadFileAndThrow(s3Client, bucket);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Logs the validation result, the message and the result's code on one line.
        /// </summary>
        private static void LogCredentialslValidationResult(ILogger logger, CredentialsValidationException result)
        {
            logger.LogError($"Error: {result.ValidationResult}. Message: " + $"{result.Message}. Error code: {result.ValidationResult.Code}");
        }

        /// <summary>
        /// Initiates a multipart upload, sends the whole temp file as part 1, then aborts, so the
        /// upload never completes and no object is created.
        /// </summary>
        private async Task UploadFileAndThrow(IAmazonS3 s3Client, string bucket)
        {
            // The temp file is created at this size, and the same value is used as the part size,
            // so the single part covers the whole file.
            var fileSize = 5242980L;
            string tempFilePath = null;
            try
            {
                tempFilePath = FileHelper.CreateEmptyFile(fileSize);
                // The object key is the temp file's name, so each probe uses its own key.
                var key = Path.GetFileName(tempFilePath);
                var initRequest = new InitiateMultipartUploadRequest
                {
                    BucketName = bucket,
                    Key = key,
                    ServerSideEncryptionMethod = ServerSideEncryptionMethod.None
                };

                var multipartUpload = await s3Client.InitiateMultipartUploadAsync(initRequest);

                var uploadRequest = new UploadPartRequest
                {
                    UploadId = multipartUpload.UploadId,
                    BucketName = bucket,
                    Key = key,
                    PartNumber = 1,
                    FilePath = tempFilePath,
                    PartSize = fileSize,
                    FilePosition = 0,
                    IsLastPart = true,
                    UseChunkEncoding = false
                };

                await s3Client.UploadPartAsync(uploadRequest);

                // The abort discards the uploaded part.
                await s3Client.AbortMultipartUploadAsync(bucket, key, multipartUpload.UploadId);
            }
            finally
            {
                // Runs even when initiation or upload fails; tempFilePath is still null if file
                // creation itself threw.
                FileHelper.SafeDelete(tempFilePath, out var deletionException);
                if (deletionException != null)
                {
                    // A failed delete is only logged, so an exception from the upload is never
                    // replaced by a cleanup error.
                    logger.LogError($"TryMultipartUpload:: Safe deletion of file by path '{tempFilePath}' failed. Message: {deletionException}");
                }
            }
        }
    }
}
