/*
 * Adapts the generic S3-compatible operations to ActiveScale storage. It reads part size, retry
 * count, connection limits and the throttle delay from configuration, and raises the part size to
 * at least 5 MiB. The base class builds its workers through factory overrides, and this class
 * returns the ActiveScale uploaders, downloaders and part processors for them, plus a validation
 * manager for bucket and key checks. The exception overrides decide which errors end an operation:
 * a missing bucket or key, an AmazonS3Exception, or a cancelled token. Other errors count toward a
 * shared retry limit, with a blocking throttle sleep between attempts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Configuration;
using CloudInteractionManager.ActiveScale.Exceptions;
using CloudInteractionManager.ActiveScale.Interfaces;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.ActiveScale;

namespace CloudInteractionManager.ActiveScale
{
    public class ActiveScaleS3Operations :
        S3Operations<ActiveScaleAuthModel, ActiveScaleAdditionalParameters,ActiveScaleUploadProgress, ActiveScaleDownloadProgress, ActiveScaleReplicatorItemsInfo>,
        IActiveScaleS3Operations
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveScaleS3Operations"/> class.
        /// </summary>
        /// <param name="log">An instance of ILog implementation</param>
        /// <param name="configuration">Configuration</param>
        public ActiveScaleS3Operations(ILog log, IConfiguration configuration)
            : this(log,
                  configuration,
                  Int64.Parse(configuration["AciveScaleMinimumPartSizeMB"]),
                  Int32.Parse(configuration["RetryCountMaxValue"]),
                  Int32.Parse(configuration["AciveScaleMaxUploadSimultaneousNetConnections"]),
                  Int32.Parse(configuration["AciveScaleMaxDownloadSimultaneousNetConnections"]),
                  Int32.Parse(configuration["FileRestoreStayInS3"]),
                  Int32.Parse(configuration["ThrottlingRetryTimeoutSec"]))
        {
            // The field is assigned only here, after the chained constructor has run. The factory
            // and validation overrides below read this field, not a parameter.
            this.configuration = configuration;
        }
        /// <summary>
        /// Takes settings that are already parsed. The base class gets its own
        /// ActiveScaleClientStrategy, built from the same configuration and log.
        /// </summary>
        public ActiveScaleS3Operations(
            ILog log,
            IConfiguration configuration,
            long minimumPartSizeMb,
            int maxRetryCount,
            int maxUploadSimultaneousNetConnections,
            int maxDownloadSimultaneousNetConnections,
            int fileRestoreStayInS3Days,
            int throttlingRetryTimeoutSec) : base(log, new ActiveScaleClientStrategy(configuration, log))
        {
            this.log = log;
            // Sizes are converted from MB to bytes and clamped to 5 MiB. For example, 2 MB gives
            // 2097152, which is below 5242880, so 5242880 is used; 8 MB gives 8388608, which is
            // kept. Zero or negative values also end up at 5 MiB.
            if ((minimumPartSizeMb * 1024 * 1024) < 5242880)
            {
                minimumPartSize = 5242880;
            }
            else
            {
                minimumPartSize = minimumPartSizeMb * 1024 * 1024;
            }
            // These limits feed the retry handling below and are passed on to the transfer
            // utilities and part processors this class creates.
            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.fileRestoreStayInS3Days = fileRestoreStayInS3Days;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
        }

        public override Task ConfigureArchivingToGlacier(ActiveScaleAuthModel credentials, int transferToGlacierRetention, int cleanUpIncompleteUploadsRetention)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The caller owns retryCount and passes it by reference, so the count carries over between
        /// calls for one operation. The method returns normally to signal a retry after the
        /// throttle wait, and throws to end the operation.
        /// </summary>
        protected override void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount, CancellationToken token)
        {
            Exception rootException = e.GetInnerMostExceptionOrSelf();
            // A lost connection is only logged, with its native error code. It is never rethrown
            // here and falls through to retry counting.
            if (e.DetectConnectionLostException())
            {
                var errorCode = e.GetNativeErrorCode();
                log.LogError($"AmazonS3Operations::{methodName}:: Error message: {rootException.Message}. Native error code: {errorCode}");
            }
            else
            {
                // Missing keys and buckets are matched on both the outer and the innermost
                // exception, in either the ActiveScale or the generic S3 form. They end the
                // operation at once, without using up a retry.
                if (e is ActiveScaleBucketKeyNotFoundException || rootException is ActiveScaleBucketKeyNotFoundException
                        || e is S3BucketKeyNotFoundException || rootException is S3BucketKeyNotFoundException)
                {
                    log.LogError($"AmazonS3Operations::{methodName}: Amazon key was not found in bucket");
                    throw e;
                }
                if (e is ActiveScaleBucketNotFoundException || rootException is ActiveScaleBucketNotFoundException
                    || e is S3BucketNotFoundException || rootException is S3BucketNotFoundException)
                {
                    log.LogError($"AmazonS3Operations::{methodName}: Amazon bucket was not found");
                    throw e;
                }
                // Only the outer exception's type is tested here. Any AmazonS3Exception thrown
                // directly ends the operation after its message, inner message and error code are
                // logged.
                if (e is AmazonS3Exception)
                {
                    AmazonS3Exception amazonS3Exception = (AmazonS3Exception)e;
                    log.LogError("AmazonS3Exception Message: " + amazonS3Exception.Message);
                    if (amazonS3Exception.InnerException != null)
                    {
                        log.LogError("AmazonS3 InnerException message: " + amazonS3Exception.InnerException.Message);
                    }
                    log.LogError("Error code: " + amazonS3Exception.ErrorCode);
                    throw e;
                }
                // A cancellation is rethrown only when the token was actually cancelled. A
                // TaskCanceledException with an uncancelled token falls through and is treated as
                // retryable.
                if (e is TaskCanceledException || rootException is TaskCanceledException)
                {
                    if (token.IsCancellationRequested)
                    {
                        log.LogError(methodName + ". Error type: " + e.GetType().Name);
                        throw e;
                    }
                }
            }
            // The pre-increment counts the current failure. With maxRetryCount 3, the first two
            // failures move retryCount from 0 to 1 and from 1 to 2 and are retried. The third
            // failure reaches 3 and throws RetryCountExceededException, which wraps the original
            // exception.
            log.LogError($"Retry count: {++retryCount}");
            if (retryCount >= maxRetryCount)
            {
                string retryCountError = $"Retry count exceeded {maxRetryCount}. Error message: {rootException.Message}";
                log.LogError(retryCountError);
                throw new RetryCountExceededException(retryCountError, e);
            }
            log.LogError($"AmazonS3Operations::{methodName}:: Error message: {rootException.Message}");
            log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
            // Thread.Sleep blocks the calling thread for the whole throttle period before control
            // returns to the caller's retry loop.
            Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        /// <summary>
        /// Every listed object is reported as located in S3, whatever its own storage class.
        /// </summary>
        protected override object GetStorageType(S3Object item)
        {
            return ActiveScaleItemLocation.S3;
        }

        /// <summary>
        /// Every branch rethrows the incoming exception, so the method never returns a value. The
        /// branches differ only in the message they log.
        /// </summary>
        protected override Exception HandleUploadExceptionAndThrow(Exception e, ActiveScaleAuthModel credentials, string filePath)
        {
            if (e is FileNotFoundException fileNotFoundException)
            {
                this.log.LogError("File " + filePath + " was not found. Message: " + fileNotFoundException.Message);
                throw e;
            }
            if (e is ActiveScaleBucketNotFoundException || e is S3BucketNotFoundException)
            {
                this.log.LogError("Bucket " + credentials.Bucket + " was not found.Message: " + e.Message);
                throw e;
            }
            if (e is RetryCountExceededException retryCountExceededException)
            {
                this.log.LogError("Retry count was exceeded. Message: " + retryCountExceededException.Message);
                throw e;
            }
            // The fallback log line reports the part size in bytes, after clamping, next to the
            // bucket and file path.
            var errorMessage = string.Format("Bucket: {0}. Upload path: {1}. Part size: {2}. Upload method failed. Error message: {3}", credentials.Bucket, filePath, minimumPartSize, e.Message);
            this.log.LogError(errorMessage);
            throw e;
        }

        /// <summary>
        /// Each processor gets its own new ActiveScaleClientStrategy and a fixed uploader name.
        /// </summary>
        protected override S3UploadPartsRequestProcessor<ActiveScaleAuthModel, ActiveScaleUploadProgress> GetUploadPartRequestProcessor(IConfiguration configuration, ActiveScaleAuthModel credentials, ILog log, long minimumPartSize, int maxUploadSimultaneousNetConnections, int throttlingRetryTimeoutSec, ActiveScaleAdditionalParameters uploadparameters)
        {
            return new ActiveScaleUploadPartRequestProcessor(configuration, new ActiveScaleClientStrategy(configuration, log), credentials, log, minimumPartSize, maxUploadSimultaneousNetConnections, throttlingRetryTimeoutSec, "ActiveScaleUploadPartRequestProcessor", uploadparameters);
        }

        /// <summary>
        /// Only the innermost exception is examined, but the original outer exception is rethrown.
        /// Any other error returns normally, and the caller continues its own handling.
        /// </summary>
        protected override void HandleBucketAndBucketKeysNotFoundExceptions(Exception e, string functionName)
        {
            var rootException = e.GetInnerMostExceptionOrSelf();

            if (rootException is ActiveScaleBucketNotFoundException || rootException is ActiveScaleBucketKeyNotFoundException
                || rootException is S3BucketNotFoundException || rootException is S3BucketKeyNotFoundException)
            {
                log.LogError(functionName + ". Error type: " + e.GetType().Name);
                throw e;
            }
        }

        /// <summary>
        /// The file path and job meta info come from uploadParameters. Configuration comes from the
        /// instance field, not from a parameter.
        /// </summary>
        protected override S3TransferUtilityUploader<ActiveScaleUploadProgress> GetTransferUtilityUploader(ILog log, IAmazonS3 s3Client, string bucketName, long minimumPartSize, int maxRetryCount, int throttlingRetryTimeoutSec, UploadAdditionalParameters uploadParameters)
        {
            return new ActiveScaleTransferUtilityUploader(log, configuration, s3Client, bucketName, uploadParameters.FilePath, minimumPartSize, maxRetryCount, throttlingRetryTimeoutSec, uploadParameters.JobMetaInfo);
        }

        /// <summary>
        /// A fresh validation manager is built on each call, and any exception from the existence
        /// check propagates to the caller.
        /// </summary>
        protected override async Task ValidateBucketExistAsync(IAmazonS3 s3Client, string bucketName, CancellationToken cancellationToken)
        {
            var validationManager = new ActiveScaleCloudInteractionValidationManager(this.log, this.configuration);
            await validationManager.CheckIfBucketExistAsync(s3Client, bucketName, cancellationToken);
        }

        protected override async Task ValidateKeyExistAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            var validationManager = new ActiveScaleCloudInteractionValidationManager(this.log, this.configuration);
            await validationManager.CheckIfKeyExist(s3Client, bucketName, keyName, cancellationToken);
        }

        /// <summary>
        /// Both NoSuchBucket and PermanentRedirect become ActiveScaleBucketNotFoundException. Any
        /// other error code returns without throwing, leaving the decision to the caller.
        /// </summary>
        protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
        {
            if (s3Exception.ErrorCode == "NoSuchBucket")
            {
                throw new ActiveScaleBucketNotFoundException(s3Exception.Message);
            }

            if (s3Exception.ErrorCode == "PermanentRedirect")
            {
                throw new ActiveScaleBucketNotFoundException(s3Exception.Message);
            }
        }

        /// <summary>
        /// Only the direct inner exception is checked for an S3 error code, and the outer
        /// exception's message is carried into the new exception. Unmatched errors return normally.
        /// </summary>
        protected override void HandleDownloadExceptions(Exception e)
        {
            if (e?.InnerException is AmazonS3Exception amazonS3Exception)
            {
                switch (amazonS3Exception?.ErrorCode)
                {
                    case "NoSuchBucket":
                        throw new ActiveScaleBucketNotFoundException(e.Message);
                    case "NoSuchKey":
                        throw new ActiveScaleBucketKeyNotFoundException(e.Message);
                }
            }
        }
        /// <summary>
        /// existingParts is passed through unchanged to the part processor, together with a new
        /// client strategy.
        /// </summary>
        protected override S3DownloadPartRequestProcessor<ActiveScaleDownloadProgress, ActiveScaleAuthModel> GetDownloadPartRequestProcessor(IConfiguration configuration, ActiveScaleAuthModel credentials, ILog log, string pathToDownload, long downloadPartSize, int maxDownloadSimultaneousNetConnections, int throttlingRetryTimeoutSec, List<int> existingParts, string jobMetaInfo)
        {
            IS3ClientStrategy clientCreator = new ActiveScaleClientStrategy(configuration, log);
            return new ActiveScaleDownloadPartRequestProcessor(configuration, clientCreator, credentials, log, pathToDownload, downloadPartSize, maxDownloadSimultaneousNetConnections, throttlingRetryTimeoutSec, existingParts, jobMetaInfo);
	    }

        /// <summary>
        /// The retry limit and throttle delay come from this instance, not from the call's
        /// arguments.
        /// </summary>
        protected override S3TransferUtilityDownloader<ActiveScaleDownloadProgress> GetTransferUtilityDownloader(ILog log, IAmazonS3 s3Client, string bucket, string pathToDownload, long fileSize, string jobMetaInfo)
        {
            return new ActiveScaleTransferUtilityDownloader(log, this.configuration, s3Client, bucket, pathToDownload, fileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec);
        }
    }
}
