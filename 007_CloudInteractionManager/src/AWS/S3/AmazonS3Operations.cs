/*
 * Specializes the generic S3 operations for AWS. It reads tuning values from configuration, clamps
 * part size and file parallelism, and hands them to the AWS uploaders, downloaders and part
 * processors that the base class requests through the factory overrides. Failures pass through the
 * handlers, which log them, turn AWS error codes into AWS not-found exceptions, and decide between
 * rethrowing and a blocking retry with a retry counter. Glacier archiving is delegated to a
 * lifecycle configurator on a short-lived client.
 */
using Amazon.Glacier.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.AWS.Interfaces;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.AWS;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using ReplicatorCommon.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.AWS.S3
{
    public class AmazonS3Operations : S3Operations<AWSAuthModel, AWSUploadAdditionalParameters, AWSUploadProgress, AWSDownloadProgress,
        AWSCloudReplicationItemInfo>, IAmazonS3Operations
    {
        /// <summary>
        /// The values are parsed with long.Parse and int.Parse, so a missing or non-numeric key
        /// makes construction throw. The chained constructor never assigns this.configuration, so
        /// it is set here. The uploader, downloader, processor and validation-manager factories
        /// below read it.
        /// </summary>
        public AmazonS3Operations(ILog log, IConfiguration configuration)
            : this(log,
                  configuration,
                  long.Parse(configuration["MinimumPartSizeMB"]),
                  int.Parse(configuration["RetryCountMaxValue"]),
                  int.Parse(configuration["MaxAWSUploadSimultaneousNetConnections"]),
                  int.Parse(configuration["MaxAWSDownloadSimultaneousNetConnections"]),
                  int.Parse(configuration["FileRestoreStayInS3"]),
                  int.Parse(configuration["ThrottlingRetryTimeoutSec"]),
                  int.Parse(configuration["AWSParallelFilesUpload"]),
                  int.Parse(configuration["AWSParallelFilesDownload"]))
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// The base receives an AWSClientStrategy built from the same configuration and logger.
        /// Every size and count parameter is stored as given, except the part size and the two
        /// parallelism values, which are clamped.
        /// </summary>
        public AmazonS3Operations(ILog log, IConfiguration configuration, long minimumPartSizeMb,
            int maxRetryCount, int maxUploadSimultaneousNetConnections, int maxDownloadSimultaneousNetConnections, int fileRestoreStayInS3Days,
            int throttlingRetryTimeoutSec, int parallelFilesUpload, int parallelFilesDownload) :
            base(log, new AWSClientStrategy(configuration, log))
        {
            this.log = log;
            // This is 1024 * 1024, the number of bytes in one megabyte.
            const int megabyteSize = 1048576;

            // minimum part size validation
            const int minimumPartSizeMBLimit = 5 * megabyteSize; // 5 MB
            // The product is computed as a long, and the stored part size is in bytes. For
            // example, 3 MB gives 3,145,728, which is below 5,242,880, so it is raised to 5 MB. A
            // value of 8 MB gives 8,388,608 bytes. Zero and negative inputs also become 5 MB.
            if (minimumPartSizeMb * megabyteSize < minimumPartSizeMBLimit)
            {
                minimumPartSize = minimumPartSizeMBLimit;
            }
            else
            {
                minimumPartSize = minimumPartSizeMb * megabyteSize;
            }

            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.fileRestoreStayInS3Days = fileRestoreStayInS3Days;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            SetParrallelFilesCountProcessing(parallelFilesUpload, parallelFilesDownload);
        }

        #region Interfaces Methods implementation

        /// <summary>
        /// A client is created for each call and disposed in finally, even if configuring the
        /// lifecycle rules fails. Both retention values pass unchanged to the configurator.
        /// </summary>
        public override async Task ConfigureArchivingToGlacier(AWSAuthModel credentials, int transferToGlacierRetention, int cleanUpIncompleteUploadsRetention)
        {
            IAmazonS3 s3Client = null;

            try
            {
                s3Client = clientCreator.CreateS3Client(credentials);

                var lifeCycleConfigurator = new AWSLifeCycleConfigurator(log, s3Client);
                await lifeCycleConfigurator.ConfigureBucket(credentials.Bucket, transferToGlacierRetention, cleanUpIncompleteUploadsRetention);
            }
            finally
            {
                s3Client?.Dispose();
            }
        }

        #endregion Interfaces Methods implementation

        #region Abstract methods implementation

        /// <summary>
        /// Only the innermost exception is inspected, but the outer exception is the one rethrown.
        /// For any other type the method returns normally and the caller carries on.
        /// </summary>
        protected override void HandleBucketAndBucketKeysNotFoundExceptions(Exception e, string functionName)
        {
            Exception innerException = e.GetInnerMostExceptionOrSelf();

            if (innerException is AWSBucketNotFoundException ||
                innerException is AWSBucketKeyNotFoundException ||
                innerException is S3BucketNotFoundException ||
                innerException is S3BucketKeyNotFoundException)
            {
                log.LogError($"{functionName}. Error type: {e.GetType().Name}");
                throw e;
            }
        }

        /// <summary>
        /// Uses the log passed in rather than the field, and takes the file path and job meta info
        /// from the upload parameters.
        /// </summary>
        protected override S3TransferUtilityUploader<AWSUploadProgress> GetTransferUtilityUploader(ILog log, IAmazonS3 s3Client, string bucketName, long minimumPartSize, int maxRetryCount, int throttlingRetryTimeoutSec, UploadAdditionalParameters uploadParameters)
        {
            return new AWSTransferUtilityUploader(log, configuration, s3Client, bucketName, uploadParameters.FilePath, minimumPartSize, maxRetryCount, throttlingRetryTimeoutSec, uploadParameters.JobMetaInfo);
        }

        /// <summary>
        /// Every branch logs and rethrows the same exception, so the method never returns. The
        /// branches differ only in the message. The final one includes the bucket, the path and the
        /// part size in bytes.
        /// </summary>
        protected override Exception HandleUploadExceptionAndThrow(Exception e, AWSAuthModel credentials, String filePath)
        {
            if (e is FileNotFoundException fileNotFoundException)
            {
                log.LogError($"File {filePath} was not found. Message: {fileNotFoundException.Message}");
                throw e;
            }
            else if (e is AWSBucketNotFoundException || e is S3BucketNotFoundException)
            {
                log.LogError($"Bucket {credentials.Bucket} was not found.Message: {e.Message}");
                throw e;
            }
            else if (e is RetryCountExceededException retryCountExceededException)
            {
                log.LogError($"Retry count was exceeded. Message: {retryCountExceededException.Message}");
                throw e;
            }
            else
            {
                string m =
                            $"Bucket: {credentials.Bucket}. Upload path: {filePath}. Part size: {minimumPartSize}. Upload method failed. Error message: {e.Message}";

                log.LogError(m);
                throw e;
            }
        }

        /// <summary>
        /// Classifies a failure. Missing keys, missing buckets, any AmazonS3Exception, and
        /// cancellation requested through the token are all rethrown. Everything else, including
        /// connection loss and timeouts that are not cancellations, counts as a retry through the
        /// ref counter and then blocks before the caller retries.
        /// </summary>
        protected override void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount, CancellationToken token)
        {
            Exception innerException = e.GetInnerMostExceptionOrSelf();

            // Because this branch comes first and does not throw, an exception recognized as
            // connection loss is retried even if it also matches one of the types thrown below.
            if (e.DetectConnectionLostException())
            {
                int nativeErrorCode = e.GetNativeErrorCode();
                log.LogError($"{nameof(AmazonS3Operations)}::{methodName}:: Error message: {innerException.Message}. Native error code: {nativeErrorCode}");
            }
            else if (e is AWSBucketKeyNotFoundException || innerException is AWSBucketKeyNotFoundException || 
                     e is S3BucketKeyNotFoundException || innerException is S3BucketKeyNotFoundException)
            {
                log.LogError($"{nameof(AmazonS3Operations)}::{methodName}: Amazon key was not found in bucket");
                throw e;
            }
            else if (e is AWSBucketNotFoundException || innerException is AWSBucketNotFoundException ||
                     e is S3BucketNotFoundException || innerException is S3BucketNotFoundException)
            {
                log.LogError($"{nameof(AmazonS3Operations)}::{methodName}: Amazon bucket was not found");
                throw e;
            }
            else if (e is AmazonS3Exception s3Exception)
            {
                log.LogError("AmazonS3Exception Message: " + s3Exception.Message);
                if (s3Exception.InnerException != null)
                {
                    log.LogError("AmazonS3 InnerException message: " + s3Exception.InnerException.Message);
                }
                log.LogError("Error code: " + s3Exception.ErrorCode);
                throw e;
            }
            else if (e is TaskCanceledException || innerException is TaskCanceledException)
            {
                // stop uploading without error if client quits operation
                if (token.IsCancellationRequested)
                {
                    log.LogError($"{methodName}. Error type: {e.GetType().Name}");
                    throw e;
                }
            }

            // The counter is pre-incremented here, so with maxRetryCount 3, the first two failures
            // sleep and the third throws RetryCountExceededException, which wraps the original
            // exception.
            log.LogError($"Retry count: {++retryCount}");

            if (retryCount >= maxRetryCount)
            {
                string msg = $"Retry count exceeded {maxRetryCount}. Error message: {innerException.Message}";

                log.LogError(msg);
                throw new RetryCountExceededException(msg, e);
            }

            log.LogError($"{nameof(AmazonS3Operations)}::{methodName}:: Error message: {innerException.Message}");
            log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");

            // Blocks the calling thread for the full interval, and the cancellation token is not
            // observed while it sleeps.
            Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        /// <summary>
        /// Gets storage class from S3Object
        /// </summary>
        /// <param name="item">S3 Object</param>
        /// <returns>Storage class</returns>
        protected override object GetStorageType(S3Object item)
        {
            // The cast selects ConstantClass equality. Only Standard maps to S3, and every other
            // storage class maps to Glacier.
            return (ConstantClass)item.StorageClass == S3StorageClass.Standard ? AWSItemLocation.S3 : AWSItemLocation.Glacier;
        }

        /// <summary>
        /// The bucket name given to the processor is taken from the credentials.
        /// </summary>
        protected override S3UploadPartsRequestProcessor<AWSAuthModel, AWSUploadProgress> GetUploadPartRequestProcessor(IConfiguration configuration, AWSAuthModel credentials, ILog log, long minimumPartSize, int maxUploadSimultaneousNetConnections, int throttlingRetryTimeoutSec, AWSUploadAdditionalParameters uploadAdditionalParameters)
        {
            return new AWSUploadPartsRequestProcessor(
                configuration,
                credentials,
                log,
                credentials.Bucket,
                minimumPartSize,
                maxUploadSimultaneousNetConnections,
                throttlingRetryTimeoutSec,
                uploadAdditionalParameters);
        }

        protected override async Task ValidateBucketExistAsync(IAmazonS3 s3Client, string bucketName, CancellationToken cancellationToken)
        {
            // A new validation manager is built for each call from this instance's log and
            // configuration.
            AWSCloudInteractionValidationManager verificationManager = new AWSCloudInteractionValidationManager(log, configuration);
            await verificationManager.CheckIfBucketExistAsync(s3Client, bucketName, cancellationToken);
        }

        protected override async Task ValidateKeyExistAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            var verificationManager = new AWSCloudInteractionValidationManager(log, configuration);
            await verificationManager.CheckIfKeyExist(s3Client, bucketName, keyName, cancellationToken);
        }

        /// <summary>
        /// Only NoSuchBucket and PermanentRedirect are mapped, both to AWSBucketNotFoundException.
        /// Any other code returns without throwing.
        /// </summary>
        protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
        {
            if (s3Exception.ErrorCode == "NoSuchBucket")
            {
                throw new AWSBucketNotFoundException(s3Exception.Message);
            }
            else if (s3Exception.ErrorCode == "PermanentRedirect")
            {
                throw new AWSBucketNotFoundException(s3Exception.Message);
            }
        }

        protected override void HandleDownloadExceptions(Exception e)
        {
            // Only the immediate inner exception is checked. A null exception, or any other inner
            // type or code, returns without throwing, and the thrown exceptions carry the outer
            // exception's message.
            if (e?.InnerException is AmazonS3Exception)
            {
                var errorCode = (e.InnerException as AmazonS3Exception)?.ErrorCode;

                switch (errorCode)
                {
                    case "NoSuchBucket":
                        throw new AWSBucketNotFoundException(e.Message);

                    case "NoSuchKey":
                        throw new AWSBucketKeyNotFoundException(e.Message);
                }
            }
        }

        protected override S3DownloadPartRequestProcessor<AWSDownloadProgress, AWSAuthModel> GetDownloadPartRequestProcessor(IConfiguration configuration, AWSAuthModel credentials, ILog log, string pathToDownload, long downloadPartSize, int maxDownloadSimultaneousNetConnections, int throttlingRetryTimeoutSec, List<int> existingParts, string jobMetaInfo)
        {
            // The part size, connection limit, existing part list and job meta info are passed
            // through unchanged.
            return new AWSDownloadPartRequestProcessor(
                configuration,
                credentials,
                log,
                credentials.Bucket,
                pathToDownload,
                downloadPartSize,
                maxDownloadSimultaneousNetConnections,
                throttlingRetryTimeoutSec,
                existingParts,
                jobMetaInfo);
        }

        protected override S3TransferUtilityDownloader<AWSDownloadProgress> GetTransferUtilityDownloader(ILog log, IAmazonS3 s3Client, string bucket, string pathToDownload, long fileSize, string jobMetaInfo)
        {
            // The retry limit and throttling interval come from this instance's fields, not from
            // the parameters.
            return new AWSTransferUtilityDownloader(
                log,
                configuration,
                s3Client,
                bucket,
                pathToDownload,
                fileSize,
                jobMetaInfo,
                maxRetryCount,
                throttlingRetryTimeoutSec);
        }

        #endregion Abstract methods implementation

        #region Support methods

        /// <summary>
        /// Clamps each count into the range 1 to 100. For example, 0 becomes 1, 250 becomes 100,
        /// and 16 stays 16.
        /// </summary>
        private void SetParrallelFilesCountProcessing(int puf, int pdf)
        {
            if (puf <= 0)
            {
                parallelFilesUpload = 1;
            }
            else if (puf > 100)
            {
                parallelFilesUpload = 100;
            }
            else
            {
                parallelFilesUpload = puf;
            }

            if (pdf <= 0)
            {
                parallelFilesDownload = 1;
            }
            else if (pdf > 100)
            {
                parallelFilesDownload = 100;
            }
            else
            {
                parallelFilesDownload = pdf;
            }
        }

        #endregion Support methods
    }
}
