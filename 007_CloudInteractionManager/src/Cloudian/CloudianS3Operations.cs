/*
 * Adapts the shared S3 operations to Cloudian. The first constructor reads numeric settings from
 * configuration and passes them to the second, which raises a too-small part size to the multipart
 * minimum and stores the retry, connection and throttling values. The factory overrides create the
 * Cloudian part processors and transfer utilities with those values. The validation overrides call
 * a new Cloudian validation manager each time. The remaining overrides translate S3 error codes
 * into Cloudian bucket or key exceptions and decide between rethrowing and a counted retry. Only
 * HandleExceptionWithRetryCount counts retries and waits. The other handlers either rethrow or
 * return to let the caller go on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.Cloudian.Exceptions;
using CloudInteractionManager.Cloudian.Interfaces;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Cloudian;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.Cloudian
{
    /// <summary>
    /// S3 operations against Cloudian, over the shared S3 pipelines with the Cloudian part
    /// processors, transfer utilities and exceptions.
    /// </summary>
    public class CloudianS3Operations :
        S3Operations<CloudianAuthModel, CloudianAdditionalParameters, CloudianUploadProgress, CloudianDownloadProgress, CloudianCloudReplicatorItemsInfo>,
        ICloudianS3Operations
    {
        /// <summary>
        /// Reads the part size, retry and connection settings from configuration; a missing or
        /// non-numeric key fails construction.
        /// </summary>
        public CloudianS3Operations(ILog log, IConfiguration configuration)
            : this(log,
                  configuration,
                  long.Parse(configuration["CloudianMinimumPartSizeMB"]),
                  int.Parse(configuration["RetryCountMaxValue"]),
                  int.Parse(configuration["CloudianMaxUploadSimultaneousNetConnections"]),
                  int.Parse(configuration["CloudianMaxDownloadSimultaneousNetConnections"]),
                  int.Parse(configuration["FileRestoreStayInS3"]),
                  int.Parse(configuration["ThrottlingRetryTimeoutSec"]))
        {
        }

        /// <summary>
        /// Takes the settings directly; the part size is given in megabytes and is stored in bytes.
        /// </summary>
        public CloudianS3Operations(
            ILog log,
            IConfiguration configuration,
            long minimumPartSizeMb,
            int maxRetryCount,
            int maxUploadSimultaneousNetConnections,
            int maxDownloadSimultaneousNetConnections,
            int fileRestoreStayInS3Days,
            int throttlingRetryTimeoutSec) : base(log, configuration, new CloudianClientStrategy(configuration, log))
        {
            // Part sizes below the multipart minimum (5 MiB) are raised to it.
            if (minimumPartSizeMb * 1024 * 1024 < CloudianConstants.MinimalPartSizeForMultipartUpload)
            {
                minimumPartSize = CloudianConstants.MinimalPartSizeForMultipartUpload;
            }
            else
            {
                // For example, 8 MB becomes 8 * 1024 * 1024 = 8388608 bytes.
                minimumPartSize = minimumPartSizeMb * 1024 * 1024;
            }
            // These values are handed to the processors, transfer utilities and retry handling
            // created below.
            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.fileRestoreStayInS3Days = fileRestoreStayInS3Days;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
        }

        /// <summary>
        /// Archiving to a cold storage tier is not offered for this provider.
        /// </summary>
        public override Task ConfigureArchivingToGlacier(CloudianAuthModel credentials, int transferToGlacierRetention, int cleanUpIncompleteUploadsRetention)
        {
            // Callers get a NotSupportedException whatever the retention values are.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Missing bucket or key, an AmazonS3Exception and a requested cancellation are rethrown;
        /// anything else, a lost connection included, counts one retry and then waits the
        /// throttling timeout.
        /// </summary>
        protected override void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount, CancellationToken token)
        {
            // The innermost exception supplies the logged message and the type checks below.
            Exception innerException = e.GetInnerMostExceptionOrSelf();
            // A lost connection is only logged here, together with its native error code. It then
            // falls through to the counted retry and is not rethrown.
            if (e.DetectConnectionLostException())
            {
                log.LogError($"CloudianS3Operations::{methodName}:: Error message: {innerException.Message}. Native error code: {e.GetNativeErrorCode()}");
            }
            else if (e is CloudianBucketKeyNotFoundException || innerException is CloudianBucketKeyNotFoundException
                     || e is S3BucketKeyNotFoundException || innerException is S3BucketKeyNotFoundException)
            {
                log.LogError($"CloudianS3Operations::{methodName}: Cloudian key was not found in bucket");
                throw e;
            }
            else if (e is CloudianBucketNotFoundException || innerException is CloudianBucketNotFoundException
                     || e is S3BucketNotFoundException || innerException is S3BucketNotFoundException)
            {
                log.LogError($"CloudianS3Operations::{methodName}: Cloudian bucket was not found");
                throw e;
            }
            else if (e is AmazonS3Exception amazonException)
            {
                log.LogError($"AmazonS3Exception Message: {amazonException.Message}");
                if (amazonException.InnerException != null)
                {
                    log.LogError($"AmazonS3 InnerException message: {amazonException.InnerException.Message}");
                }
                log.LogError($"Error code: {amazonException.ErrorCode}");
                throw e;
            }
            else if ((e is TaskCanceledException || innerException is TaskCanceledException) && token.IsCancellationRequested)
            {
                log.LogError($"{methodName}. Error type: {e.GetType().Name}");
                throw e;
            }

            // retryCount is passed by ref, so the caller's loop keeps the count across calls. With
            // maxRetryCount 3, the first two calls wait and the third throws.
            log.LogError($"Retry count: {++retryCount}");
            if (retryCount >= maxRetryCount)
            {
                var msg = $"Retry count exceeded {maxRetryCount}. Error message: {innerException.Message}";
                log.LogError(msg);
                // The original exception is kept as the inner exception of the one thrown.
                throw new RetryCountExceededException(msg, e);
            }
            log.LogError($"CloudianS3Operations::{methodName}:: Error message: {innerException.Message}");
            log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
            // Thread.Sleep blocks the calling thread for the whole wait, since this method is
            // synchronous.
            Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        /// <summary>
        /// Every listed object is reported as stored in S3.
        /// </summary>
        protected override object GetStorageType(S3Object item)
        {
            // The listed item is not looked at.
            return CloudianItemLocation.S3;
        }

        /// <summary>
        /// Logs according to the kind of failure and always rethrows the original exception.
        /// </summary>
        protected override Exception HandleUploadExceptionAndThrow(Exception e, CloudianAuthModel credentials, string filePath)
        {
            // Each branch rethrows, so the method never returns normally. The branches differ only
            // in what they log.
            if (e is FileNotFoundException fileNotFoundException)
            {
                log.LogError($"File {filePath} was not found. Message: {fileNotFoundException.Message}");
                throw e;
            }
            if (e is CloudianBucketNotFoundException || e is S3BucketNotFoundException)
            {
                log.LogError($"Bucket {credentials.Bucket} was not found.Message: {e.Message}");
                throw e;
            }
            if (e is RetryCountExceededException)
            {
                log.LogError($"Retry count was exceeded. Message: {e.Message}");
                throw e;
            }

            // The logged part size is this instance's minimum, which is not necessarily the size a
            // processor worked out.
            log.LogError($"Bucket: {credentials.Bucket}. Upload path: {filePath}. Part size: {minimumPartSize}. Upload method failed. Error message: {e.Message}");
            throw e;
        }

        protected override S3UploadPartsRequestProcessor<CloudianAuthModel, CloudianUploadProgress> GetUploadPartRequestProcessor(IConfiguration configuration, CloudianAuthModel credentials, ILog log, long minimumPartSize, int maxUploadSimultaneousNetConnections, int throttlingRetryTimeoutSec, CloudianAdditionalParameters uploadparameters)
        {
            // Each processor gets its own client strategy; the name string is passed to it
            // unchanged.
            return new CloudianUploadPartRequestProcessor(configuration, new CloudianClientStrategy(configuration, log), credentials, log, minimumPartSize,
                maxUploadSimultaneousNetConnections, throttlingRetryTimeoutSec, "CloudianUploadPartRequestProcessor", uploadparameters);
        }

        /// <summary>
        /// Only the innermost exception is inspected; other errors return to the caller.
        /// </summary>
        protected override void HandleBucketAndBucketKeysNotFoundExceptions(Exception e, string functionName)
        {
            var innerException = e.GetInnerMostExceptionOrSelf();
            // A match rethrows the original outer exception, not its innermost one.
            if (innerException is CloudianBucketNotFoundException || innerException is CloudianBucketKeyNotFoundException
                || innerException is S3BucketNotFoundException || innerException is S3BucketKeyNotFoundException)
            {
                log.LogError($"{functionName}. Error type: {e.GetType().Name}");
                throw e;
            }
        }

        protected override S3TransferUtilityUploader<CloudianUploadProgress> GetTransferUtilityUploader(ILog log, IAmazonS3 s3Client, string bucketName, long minimumPartSize, int maxRetryCount, int throttlingRetryTimeoutSec, UploadAdditionalParameters uploadParameters)
        {
            // File path and job information are taken from the upload parameters; the
            // configuration comes from the base class.
            return new CloudianTransferUtilityUploader(log, configuration, s3Client, bucketName, uploadParameters.FilePath, minimumPartSize, maxRetryCount, throttlingRetryTimeoutSec, uploadParameters.JobMetaInfo);
        }

        protected override async Task ValidateBucketExistAsync(IAmazonS3 s3Client, string bucketName, CancellationToken cancellationToken)
        {
            // A new validation manager is created on every call.
            var validationManager = new CloudianCloudInteractionValidationManager(log, configuration);
            await validationManager.CheckIfBucketExistAsync(s3Client, bucketName, cancellationToken);
        }

        protected override async Task ValidateKeyExistAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            var validationManager = new CloudianCloudInteractionValidationManager(log, configuration);
            await validationManager.CheckIfKeyExist(s3Client, bucketName, keyName, cancellationToken);
        }

        /// <summary>
        /// NoSuchBucket and PermanentRedirect are reported as a missing bucket; other codes return.
        /// </summary>
        protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
        {
            // Both error codes are reported as a missing bucket; any other code returns so the
            // caller deals with the exception.
            if (s3Exception.ErrorCode == "NoSuchBucket" || s3Exception.ErrorCode == "PermanentRedirect")
            {
                throw new CloudianBucketNotFoundException(s3Exception.Message);
            }
        }

        /// <summary>
        /// Only an AmazonS3Exception held directly as the inner exception is translated.
        /// </summary>
        protected override void HandleDownloadExceptions(Exception e)
        {
            // Only an AmazonS3Exception held directly as the inner exception is looked at; one
            // nested deeper is left as it is.
            if (e?.InnerException is AmazonS3Exception amazonS3Exception)
            {
                if (amazonS3Exception.ErrorCode == "NoSuchBucket")
                {
                    // The new exception carries the outer exception's message, not the S3 error
                    // message.
                    throw new CloudianBucketNotFoundException(e.Message);
                }
                if (amazonS3Exception.ErrorCode == "NoSuchKey")
                {
                    // Codes other than NoSuchBucket and NoSuchKey return without throwing.
                    throw new CloudianBucketKeyNotFoundException(e.Message);
                }
            }
        }

        protected override S3DownloadPartRequestProcessor<CloudianDownloadProgress, CloudianAuthModel> GetDownloadPartRequestProcessor(IConfiguration configuration, CloudianAuthModel credentials, ILog log, string pathToDownload, long downloadPartSize, int maxDownloadSimultaneousNetConnections, int throttlingRetryTimeoutSec, List<int> existingParts, string jobMetaInfo)
        {
            // As with uploads, each download processor gets its own client strategy.
            IS3ClientStrategy clientCreator = new CloudianClientStrategy(configuration, log);
            return new CloudianDownloadPartRequestProcessor(configuration, clientCreator, credentials, log, pathToDownload, downloadPartSize,
                maxDownloadSimultaneousNetConnections, throttlingRetryTimeoutSec, existingParts, jobMetaInfo);
        }

        protected override S3TransferUtilityDownloader<CloudianDownloadProgress> GetTransferUtilityDownloader(ILog log, IAmazonS3 s3Client, string bucket, string pathToDownload, long fileSize, string jobMetaInfo)
        {
            // The downloader gets this instance's retry count and throttling timeout along with
            // the file size and job information.
            return new CloudianTransferUtilityDownloader(log, configuration, s3Client, bucket, pathToDownload, fileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec);
        }
    }
}
