/*
 * Adapts the generic S3Operations base to S3-compatible storage. The constructors read part size,
 * retry, connection and parallelism limits from configuration, normalise them, and keep them in
 * fields that the base and the overrides share. The overrides supply the storage-specific parts of
 * the base's workflow. Factory methods build S3-compatible part processors and transfer-utility
 * uploaders and downloaders, each with its own S3CompatibleClientStrategy, and validation hooks
 * delegate to a new S3CompatibleCloudInteractionValidationManager. Exception hooks turn S3 error
 * codes into S3BucketNotFoundException or S3BucketKeyNotFoundException, rethrow fatal errors, or
 * count retries and sleep between attempts. Archiving to Glacier is refused outright.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.S3Compatible
{
    /// <summary>
    /// Upload, download and browse operations across S3Compatible clouds
    /// </summary>
    public class S3CompatibleOperations : S3Operations<
        S3CompatibleAuthModel,
        S3CompatibleUploadAdditionalParameters,
        S3CompatibleUploadProgress,
        S3CompatibleDownloadProgress,
        S3CloudReplicationItemInfo>,
        IS3CompatibleOperations
    {
        /// <summary>
        /// Upload, download and browse operations across S3Compatible clouds
        /// </summary>
        /// <param name="log">An application log</param>
        /// <param name="configuration">An application configuration</param>
        public S3CompatibleOperations(ILog log, IConfiguration configuration) 
            : this(log,
                   configuration,
        long.Parse(configuration["S3CompatibleMinimumPartSizeMB"]),
        int.Parse(configuration["RetryCountMaxValue"]),
        int.Parse(configuration["S3CompatibleMaxUploadSimultaneousNetConnections"]),
        int.Parse(configuration["S3CompatibleMaxDownloadSimultaneousNetConnections"]),
        int.Parse(configuration["FileRestoreStayInS3"]),
        int.Parse(configuration["ThrottlingRetryTimeoutSec"]),
        int.Parse(configuration["S3CompatibleParallelFilesUpload"]),
        int.Parse(configuration["S3CompatibleParallelFilesDownload"]))
        {
            // Each setting passed to the chained constructor goes through long.Parse or int.Parse,
            // so a missing key or a non-numeric value throws before this body runs. The field
            // stored here is read by the transfer-utility factories and the validation hooks
            // below.
            this.configuration = configuration;
        }

        /// <summary>
        /// Upload, download and browse operations across S3Compatible clouds
        /// </summary>
        /// <param name="log">An application log</param>
        /// <param name="configuration">An application configuration</param>
        /// <param name="minimumPartSizeMb">Minimum part size in megabytes for multipart uploading</param>
        /// <param name="maxRetryCount">Maximum retry count for failed requests</param>
        /// <param name="maxUploadSimultaneousNetConnections">Maximum simultaneous net connections for upload request</param>
        /// <param name="maxDownloadSimultaneousNetConnections">Maximum simultaneous net connections for download request</param>
        /// <param name="fileRestoreStayInS3Days">File restoration retention in days</param>
        /// <param name="throttlingRetryTimeoutSec">Throttling retry timeout in seconds</param>
        /// <param name="parallelFilesUpload">Maximum parallel files upload</param>
        /// <param name="parallelFilesDownload">Maximum parallel files download</param>
        public S3CompatibleOperations(
            ILog log,
            IConfiguration configuration,
            long minimumPartSizeMb,
            int maxRetryCount,
            int maxUploadSimultaneousNetConnections,
            int maxDownloadSimultaneousNetConnections,
            int fileRestoreStayInS3Days,
            int throttlingRetryTimeoutSec,
            int parallelFilesUpload,
            int parallelFilesDownload)
            : base(log, new S3CompatibleClientStrategy(configuration, log))
        {
            // Kept for the exception hooks and the factories, which all log through this field.
            this.log = log;

            // Parts are floored at 5 MiB (5242880 bytes). For example, a setting of 3 gives
            // 3145728, which is below 5242880, so 5242880 is used; a setting of 8 gives 8388608,
            // which is kept unchanged.
            if (minimumPartSizeMb * 1048576 < 5242880)
            {
                this.minimumPartSize = 5242880;
            }
            else
            {
                this.minimumPartSize = minimumPartSizeMb * 1048576;
            }

            // The remaining limits are stored as given; only the part size and the parallel file
            // counts are adjusted.
            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.fileRestoreStayInS3Days = fileRestoreStayInS3Days;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;

            // Clamps both parallel file counts into the range 1..100.
            SetParrallelFilesCountProcessing(parallelFilesUpload, parallelFilesDownload);
        }

        
        /// <inheritdoc />
        public override Task ConfigureArchivingToGlacier(S3CompatibleAuthModel credentials,
            int transferToGlacierRetention, int cleanUpIncompleteUploadsRetention)
        {
            // Every call throws NotSupportedException, so callers must not route S3-compatible
            // credentials into archiving setup.
            throw new NotSupportedException("Archiving to Glacier is not supported for S3 compatible storage");
        }

        /// <inheritdoc />
        protected override void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount, CancellationToken token)
        {
            // The innermost exception supplies the logged message and part of the type checks,
            // while the outer exception is the one rethrown or wrapped.
            var exception = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            // A lost connection is only logged, together with its native error code. It then falls
            // through to the retry counter below rather than returning or throwing.
            if (ErrorsHelper.DetectConnectionLostException(e))
            {
                var nativeErrorCode = ErrorsHelper.GetNativeErrorCode(e);
                log.LogError($"AmazonS3Operations::{methodName}:: Error message: {exception.Message}." +
                               $" Native error code: {nativeErrorCode}");
            }
            else if (e is S3BucketKeyNotFoundException || exception is S3BucketKeyNotFoundException)
            {
                // A missing key or bucket, found on either the outer or the innermost exception,
                // is rethrown at once without consuming a retry.
                log.LogError($"AmazonS3Operations::{methodName}: S3Compatible key was not found in bucket");
                throw e;
            }
            else if (e is S3BucketNotFoundException || exception is S3BucketNotFoundException)
            {
                log.LogError($"AmazonS3Operations::{methodName}: S3Compatible bucket was not found");
                throw e;
            }
            else if (e is AmazonS3Exception s3Exception)
            {
                // Any other AmazonS3Exception on the outer exception is logged with its inner
                // message and error code, then rethrown; this method never retries it.
                log.LogError($"{nameof(AmazonS3Exception)} Message: {s3Exception.Message}");
                if (s3Exception.InnerException != null)
                {
                    log.LogError(
                        $"AmazonS3 InnerException message: {s3Exception.InnerException.Message}");
                }

                log.LogError($"Error code: {s3Exception.ErrorCode}");
                throw e;
            }
            else if (e is TaskCanceledException || exception is TaskCanceledException)
            {
                // A cancellation is rethrown only when the caller's token requested it. A
                // TaskCanceledException without a cancelled token is counted as a retry like any
                // other error.
                if (token.IsCancellationRequested)
                {
                    log.LogError($"{methodName}. Error type: {e.GetType().Name}");
                    throw e;
                }
            }

            // retryCount is a ref counter owned by the caller, so it accumulates across calls.
            // With maxRetryCount 3, the first two failures sleep and return; the third raises the
            // count to 3 and throws RetryCountExceededException wrapping the original exception.
            log.LogError($"Retry count: {++retryCount}");
            if (retryCount >= maxRetryCount)
            {
                var message = $"Retry count exceeded {maxRetryCount}. Error message: {exception.Message}";
                log.LogError(message);
                throw new CloudInteractionManager.Exceptions.RetryCountExceededException(message, e);
            }

            log.LogError($"AmazonS3Operations::{methodName}:: " + $"Error message: {exception.Message}");
            log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
            // Thread.Sleep blocks the calling thread for the full throttling timeout before
            // returning, so the caller can try again.
            Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        /// <inheritdoc />
        protected override object GetStorageType(S3Object item)
        {
            // Every object is reported as held in S3; the item argument is not inspected.
            return S3CompatibleItemLocation.S3;
        }

        /// <inheritdoc />
        protected override Exception HandleUploadExceptionAndThrow(
            Exception e,
            S3CompatibleAuthModel credentials,
            string filePath
        )
        {
            // Every path through this method throws, so the Exception return type is never
            // produced. A missing file, a missing bucket and exhausted retries each get their own
            // log message; anything else is logged with the bucket, the path and the base's part
            // size.
            if (e is FileNotFoundException exception)
            {
                log.LogError($"File {filePath} was not found. Message: {exception.Message}");
                throw e;
            }

            if (e is S3BucketNotFoundException)
            {
                log.LogError(
                    $"Bucket {credentials.Bucket} was not found." +
                    $"Message: {e.Message}");
                throw e;
            }
            else if (e is CloudInteractionManager.Exceptions.RetryCountExceededException)
            {
                log.LogError($"Retry count was exceeded. Message: {e.Message}");
                throw e;
            }

            var errorMessage = $"Bucket: {credentials.Bucket}. " +
                               $"Upload path: {filePath}. Part size: {partSize}. " +
                               $"Upload method failed. Error message: {e.Message}"
                ;
            log.LogError(errorMessage);

            throw e;
        }
        
        /// <inheritdoc />
        protected override S3UploadPartsRequestProcessor<S3CompatibleAuthModel, S3CompatibleUploadProgress> GetUploadPartRequestProcessor(
            IConfiguration configuration,
            S3CompatibleAuthModel credentials,
            ILog log,
            long minimumPartSize,
            int maxUploadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            S3CompatibleUploadAdditionalParameters uploadparameters
        )
        {
            // Each processor gets its own S3CompatibleClientStrategy, built from the same
            // configuration and log, and receives its class name as the uploader name.
            return new S3CompatibleUploadPartRequestProcessor(
                configuration,
                new S3CompatibleClientStrategy(configuration, log),
                credentials,
                log,
                minimumPartSize,
                maxUploadSimultaneousNetConnections,
                throttlingRetryTimeoutSec,
                nameof(S3CompatibleUploadPartRequestProcessor),
                uploadparameters
            );
        }

        /// <inheritdoc />
        protected override void HandleBucketAndBucketKeysNotFoundExceptions(Exception e, string functionName)
        {
            // Only the innermost exception is tested, but the outer one is rethrown. Any other
            // exception returns normally, so the caller continues its own handling.
            var exception = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            if (exception is S3BucketNotFoundException || exception is S3BucketKeyNotFoundException)
            {
                log.LogError($"{functionName}. Error type: {e.GetType().Name}");
                throw e;
            }
        }

        /// <inheritdoc />
        protected override S3TransferUtilityUploader<S3CompatibleUploadProgress>
            GetTransferUtilityUploader(
                ILog log,
                IAmazonS3 s3Client,
                string bucketName,
                long minimumPartSize,
                int maxRetryCount,
                int throttlingRetryTimeoutSec,
                Common.Models.UploadAdditionalParameters uploadParameters
            )
        {
            // Only FilePath and JobMetaInfo are taken from uploadParameters. The configuration
            // passed on is this instance's stored field, not a parameter.
            return new S3CompatibleTransferUtilityUploader(
                log, configuration, s3Client, bucketName, uploadParameters.FilePath,
                minimumPartSize, maxRetryCount, throttlingRetryTimeoutSec, uploadParameters.JobMetaInfo);
        }
        
        /// <inheritdoc />
        protected override async Task ValidateBucketExistAsync(
            IAmazonS3 s3Client,
            string bucketName,
            CancellationToken cancellationToken
        )
        {
            // A new validation manager is built on each call from the stored log and
            // configuration; any exception from the check propagates to the caller.
            var validationManager = new S3CompatibleCloudInteractionValidationManager(log, configuration);
            await validationManager.CheckIfBucketExistAsync(s3Client,
                bucketName,
                cancellationToken);
        }

        /// <inheritdoc />
        protected override async Task ValidateKeyExistAsync(
            IAmazonS3 s3Client, 
            string bucketName,
            string keyName, 
            CancellationToken cancellationToken)
        {
            var validationManager = new S3CompatibleCloudInteractionValidationManager(log, configuration);
            await validationManager.CheckIfKeyExist(s3Client,
                bucketName,
                keyName,
                cancellationToken);
        }

        /// <inheritdoc />
        protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
        {
            // NoSuchBucket and PermanentRedirect both become S3BucketNotFoundException. The
            // comparison is exact and case-sensitive, and any other error code returns without
            // throwing.
            if (s3Exception.ErrorCode == "NoSuchBucket")
            {
                throw new S3BucketNotFoundException(s3Exception.Message);
            }
            else if (s3Exception.ErrorCode == "PermanentRedirect")
            {
                throw new S3BucketNotFoundException(s3Exception.Message);
            }
        }

        /// <inheritdoc />
        protected override void HandleDownloadExceptions(Exception e)
        {
            // Only the direct InnerException is examined, not deeper levels. A null e, or an inner
            // exception that is not an AmazonS3Exception, returns without throwing.
            if (e?.InnerException is AmazonS3Exception)
            {
                // NoSuchBucket and NoSuchKey become the typed not-found exceptions carrying the
                // outer message; other error codes fall out of the switch.
                switch (((AmazonS3Exception)e.InnerException)?.ErrorCode)
                {
                    case "NoSuchBucket":
                        throw new S3BucketNotFoundException(e.Message);
                    case "NoSuchKey":
                        throw new S3BucketKeyNotFoundException(e.Message);
                }
            }
        }

        /// <inheritdoc />
        protected override S3DownloadPartRequestProcessor<S3CompatibleDownloadProgress, S3CompatibleAuthModel> GetDownloadPartRequestProcessor(
            IConfiguration configuration,
            S3CompatibleAuthModel credentials,
            ILog log,
            string pathToDownload,
            long downloadPartSize,
            int maxDownloadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            List<int> existingParts,
            string jobMetaInfo)
        {
            // existingParts and jobMetaInfo are handed straight to the processor along with a
            // fresh client strategy.
            return new S3CompatibleDownloadPartRequestProcessor(
                configuration,
                new S3CompatibleClientStrategy(configuration, log),
                credentials,
                log,
                pathToDownload,
                downloadPartSize,
                maxDownloadSimultaneousNetConnections,
                throttlingRetryTimeoutSec,
                existingParts,
                jobMetaInfo);
        }

        /// <inheritdoc />
        protected override
            S3TransferUtilityDownloader<S3CompatibleDownloadProgress> GetTransferUtilityDownloader(
                ILog log,
                IAmazonS3 s3Client,
                string bucket,
                string pathToDownload,
                long fileSize,
                string jobMetaInfo)
        {
            // Unlike the upload factory, this one takes its retry limits from this instance's
            // fields rather than from parameters.
            return new S3CompatibleTransferUtilityDownloader(log, configuration, s3Client,
                bucket, pathToDownload, fileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec);
        }

        /// <summary>
        /// Clamps each count into 1..100: zero or a negative value becomes 1, 250 becomes 100, and
        /// 8 stays 8. The download half returns early in its out-of-range cases.
        /// </summary>
        private void SetParrallelFilesCountProcessing(int puf, int pdf)
        {
            // Set Parallel file upload
            if (puf <= 0) { parallelFilesUpload = 1; }
            else if (puf > 100) { parallelFilesUpload = 100; }
            else { parallelFilesUpload = puf; }

            // Set Parallel file download
            if (pdf <= 0) { parallelFilesDownload = 1; return; }
            if (pdf > 100) { parallelFilesDownload = 100; return; }
            parallelFilesDownload = pdf;
        }
    }
}
