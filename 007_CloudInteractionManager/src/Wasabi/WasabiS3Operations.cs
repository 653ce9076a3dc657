/*
 * Adapts the generic S3Operations workflow to Wasabi. The base class drives uploads and downloads
 * and calls the overrides here to build Wasabi part processors and transfer-utility uploaders and
 * downloaders, to run bucket and key validation, and to classify errors. Settings come either from
 * configuration keys or from explicit constructor arguments. They are kept in fields that the
 * factory methods and the retry handler read. Amazon S3 error codes are mapped to Wasabi bucket or
 * key exceptions. Not-found and cancellation cases are rethrown at once, while other failures are
 * counted against maxRetryCount with a fixed blocking pause between attempts.
 */
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Common.Models.Wasabi;
using CloudInteractionManager.Wasabi.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Threading;
using Amazon.Runtime;
using Amazon;
using CloudInteractionManager.AWS.S3;
using System.IO;
using CloudInteractionManager.Wasabi.Exceptions;

namespace CloudInteractionManager.Wasabi
{
    public class WasabiS3Operations : S3Operations<
        WasabiAuthModel,
        WasabiUploadAdditionalParameters,
        WasabiUploadProgress,
        WasabiDownloadProgress,
        WasabiCloudReplicationItemInfo>, IWasabiS3Operations
    {
        /// <summary>
        /// Reads every setting from configuration by key. long.Parse and int.Parse throw if a key
        /// is missing or not a number, so all six keys must be present. The part size setting is in
        /// megabytes.
        /// </summary>
        public WasabiS3Operations(ILog log, IConfiguration configuration) :
            this(log,
                 configuration,
                 long.Parse(configuration["WasabiMinimumPartSizeMB"]),
                 int.Parse(configuration["RetryCountMaxValue"]),
                 int.Parse(configuration["WasabiMaxUploadSimultaneousNetConnections"]),
                 int.Parse(configuration["WasabiMaxDownloadSimultaneousNetConnections"]),
                 int.Parse(configuration["FileRestoreStayInS3"]),
                 int.Parse(configuration["ThrottlingRetryTimeoutSec"])
                 )
        {
            // Runs after the chained constructor body; the validation managers and the
            // transfer-utility factories below read this field.
            this.configuration = configuration;
        }

        public WasabiS3Operations(ILog log,
            IConfiguration configuration,
            long minimumPartSizeMb,
            int maxRetryCount,
            int maxUploadSimultaneousNetConnections,
            int maxDownloadSimultaneousNetConnections,
            int fileRestoreStayInS3Days,
            int throttlingRetryTimeoutSec)
            : base(log, new WasabiClientStrategy(configuration, log))
        {
            this.log = log;
            // Clamps the part size to at least 5 MB. A setting of 3 gives 3,145,728 bytes, which
            // is below 5,242,880, so 5,242,880 is used; a setting of 8 gives 8,388,608 bytes. Zero
            // or negative settings also end at 5 MB.
            if (minimumPartSizeMb * 1024 * 1024 < 5L * 1024 * 1024)
                minimumPartSize = 5L * 1024 * 1024; //5MB
            else
                minimumPartSize = minimumPartSizeMb * 1024 * 1024;

            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.fileRestoreStayInS3Days = fileRestoreStayInS3Days;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
        }

        /// <summary>
        /// Always throws, whatever the arguments.
        /// </summary>
        public override Task ConfigureArchivingToGlacier(WasabiAuthModel credentials,
            int transferToGlacierRetention,
            int cleanUpIncompleteUploadsRetention)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Every branch logs a message matched to the exception type and then rethrows the same
        /// exception, so the method never returns a value; only the log wording differs.
        /// </summary>
        protected override Exception HandleUploadExceptionAndThrow(Exception e, WasabiAuthModel credentials, string filePath)
        {
            if (e is FileNotFoundException fileNotFoundException)
            {                
                log.LogError($"File {filePath} was not found. Message: {fileNotFoundException.Message}");
                throw e;
            }
            if (e is WasabiBucketNotFoundException || e is S3BucketNotFoundException)
            {
                log.LogError($"Bucket {credentials.Bucket} was not found.Message: {e.Message}");
                throw e;
            }

            if (e is CloudInteractionManager.Exceptions.RetryCountExceededException)
            {
                log.LogError($"Retry count was exceeded. Message: {e.Message}");
                throw e;
            }
            
            // Catch-all for any other failure, logging bucket, path and part size before
            // rethrowing.
            var msg = $"Bucket: {credentials.Bucket}. Upload path: {filePath}. Part size: {partSize}. Upload method failed. Error message: {e.Message}";
            log.LogError(msg);
            throw e;                                 
        }

        /// <summary>
        /// Builds a new part processor with its own client strategy on each call, using the
        /// argument values rather than this class's fields.
        /// </summary>
        protected override S3UploadPartsRequestProcessor<WasabiAuthModel, WasabiUploadProgress> GetUploadPartRequestProcessor(IConfiguration configuration,
            WasabiAuthModel credentials,
            ILog log,
            long minimumPartSize,
            int maxUploadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            WasabiUploadAdditionalParameters uploadparameters)
        {
            return new WasabiUploadPartRequestProcessor(configuration,
                 new WasabiClientStrategy(configuration, log),
                credentials,
                log,
                minimumPartSize,
                maxUploadSimultaneousNetConnections,
                throttlingRetryTimeoutSec,
                "WasabiUploadPartRequestProcessor",                
                uploadparameters);
        }

        /// <summary>
        /// Tests the innermost exception but rethrows the outer one when it is a Wasabi or generic
        /// S3 bucket or key not-found error; any other exception returns normally so the caller
        /// continues its own handling.
        /// </summary>
        protected override void HandleBucketAndBucketKeysNotFoundExceptions(Exception e, string functionName)
        {
            var innerException = e.GetInnerMostExceptionOrSelf();
            if (innerException is WasabiBucketNotFoundException
                                || innerException is WasabiBucketKeyNotFoundException
                                || innerException is S3BucketNotFoundException
                                || innerException is S3BucketKeyNotFoundException)
            {
                log.LogError($"{functionName}. Error type: {e.GetType().Name}");
                throw e;
            }
        }

        /// <summary>
        /// Uses the stored configuration field and takes the file path and job meta info from the
        /// upload parameters; the minimumPartSize argument becomes the uploader's part size.
        /// </summary>
        protected override S3TransferUtilityUploader<WasabiUploadProgress> GetTransferUtilityUploader(ILog log,
            IAmazonS3 s3Client,
            string bucketName,
            long minimumPartSize,
            int maxRetryCount,
            int throttlingRetryTimeoutSec,
            Common.Models.UploadAdditionalParameters uploadParameters)
        {
            return new WasabiTransferUtilityUploader(log, configuration, s3Client,
                bucketName, uploadParameters.FilePath, minimumPartSize, maxRetryCount, throttlingRetryTimeoutSec,  uploadParameters.JobMetaInfo);
        }

        protected override async Task ValidateBucketExistAsync(IAmazonS3 s3Client, string bucketName, CancellationToken cancellationToken)
        {                                       
            // A new validation manager is created for each check; any exception it throws
            // propagates unchanged to the caller.
            WasabiCloudInteractionValidationManager cloudInteractionValidationMgr = new WasabiCloudInteractionValidationManager(log, configuration);
            await cloudInteractionValidationMgr.CheckIfBucketExistAsync(s3Client, bucketName, cancellationToken);            
        }

        protected override async Task ValidateKeyExistAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            WasabiCloudInteractionValidationManager cloudInteractionValidationMgr = new WasabiCloudInteractionValidationManager(log, configuration);
            await cloudInteractionValidationMgr.CheckIfKeyExist(s3Client, bucketName, keyName, cancellationToken);
        }

        /// <summary>
        /// Turns the NoSuchBucket and PermanentRedirect error codes into
        /// WasabiBucketNotFoundException; any other code returns without throwing and leaves the
        /// decision to the caller.
        /// </summary>
        protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
        {
            if (s3Exception.ErrorCode == "NoSuchBucket")
            {
                throw new WasabiBucketNotFoundException(s3Exception.Message);
            }
            else if (s3Exception.ErrorCode == "PermanentRedirect")
            {
                throw new WasabiBucketNotFoundException(s3Exception.Message);
            }
        }

        protected override void HandleDownloadExceptions(Exception e)
        {
            // Looks only at the direct inner exception, not the innermost one. NoSuchBucket and
            // NoSuchKey become the Wasabi bucket and key exceptions carrying the outer message;
            // anything else returns normally.
            if (e?.InnerException is AmazonS3Exception amazonS3Exception)
            {
                string errorCode = amazonS3Exception?.ErrorCode;

                if (errorCode == "NoSuchBucket")
                {
                    throw new WasabiBucketNotFoundException(e.Message);
                }
                else if (errorCode == "NoSuchKey")
                {
                    throw new WasabiBucketKeyNotFoundException(e.Message);
                }
            }
        }

        protected override S3DownloadPartRequestProcessor<WasabiDownloadProgress, WasabiAuthModel> GetDownloadPartRequestProcessor(IConfiguration configuration,
            WasabiAuthModel credentials,
            ILog log,
            string pathToDownload,
            long downloadPartSize,
            int maxDownloadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            List<int> existingParts,
            string jobMetaInfo)
        {
            // Like the upload factory, creates a new processor and client strategy each time, and
            // passes existingParts and jobMetaInfo through unchanged.
            return new WasabiDownloadPartRequestProcessor(configuration,
                new WasabiClientStrategy(configuration, log),
                credentials,
                log,
                pathToDownload,
                downloadPartSize,
                maxDownloadSimultaneousNetConnections,
                throttlingRetryTimeoutSec,
                existingParts,
                jobMetaInfo);
        }

        protected override S3TransferUtilityDownloader<WasabiDownloadProgress> GetTransferUtilityDownloader(ILog log,
            IAmazonS3 s3Client,
            string bucket,
            string pathToDownload,
            long fileSize,
            string jobMetaInfo)
        {
            // The retry limit and the throttling delay come from this class's fields, not from
            // arguments.
            return new WasabiTransferUtilityDownloader(log, configuration, s3Client, bucket, pathToDownload, fileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec);
        }

        /// <summary>
        /// Called from a retry loop that owns retryCount: returning normally asks for another
        /// attempt, and throwing stops the loop. Order matters. A lost connection is tested first,
        /// so it is logged and counted for a retry even when it is also an AmazonS3Exception.
        /// Not-found errors, other AmazonS3Exceptions and a TaskCanceledException with a cancelled
        /// token are rethrown at once.
        /// </summary>
        protected override void HandleExceptionWithRetryCount(Exception e,
            string methodName,
            ref int retryCount,
            CancellationToken token)
        {
            var innerException = e.GetInnerMostExceptionOrSelf();
            var connectionLost = e.DetectConnectionLostException();
            if (connectionLost)
            {
                var nativeErrorCode = e.GetNativeErrorCode();
                log.LogError($"AmazonS3Operations::{methodName}:: Error message: {innerException.Message}. Native error code: {nativeErrorCode}");                
            }
            else if (e is WasabiBucketKeyNotFoundException || innerException is WasabiBucketKeyNotFoundException || e is S3BucketKeyNotFoundException || innerException is S3BucketKeyNotFoundException)
            {
                log.LogError($"AmazonS3Operations::{methodName}: Wasabi key was not found in bucket");
                throw e;                
            }
            else if (e is WasabiBucketNotFoundException || innerException is WasabiBucketNotFoundException || e is S3BucketNotFoundException || innerException is S3BucketNotFoundException)
            {
                log.LogError($"AmazonS3Operations::{methodName}: Wasabi bucket was not found");
                throw e;
            }
            else if (e is AmazonS3Exception)
            {
                var amazonException = (AmazonS3Exception)e;
                log.LogError($"AmazonS3Exception Message: {amazonException.Message}");
                if (amazonException.InnerException != null)
                {
                    log.LogError($"AmazonS3 InnerException message: {amazonException.InnerException.Message}");
                }
                log.LogError($"Error code: {amazonException.ErrorCode}");
                throw e;
            }
            else if (e is TaskCanceledException || innerException is TaskCanceledException)
            {
                // A TaskCanceledException whose token was not cancelled falls through and is
                // counted like any other failure.
                if (token.IsCancellationRequested)
                {
                    log.LogError($"{methodName}. Error type: {e.GetType().Name}");
                    throw e;
                }
            }
            // Increments before comparing. With maxRetryCount 3, the first two failures pause and
            // return, and the third throws RetryCountExceededException wrapping e. A maxRetryCount
            // of 1 or less throws on the first counted failure.
            log.LogError($"Retry count: {++retryCount}");
            if (retryCount >= maxRetryCount)
            {
                var msg = $"Retry count exceeded {maxRetryCount}. Error message: {innerException.Message}";
                log.LogError(msg);
                throw new CloudInteractionManager.Exceptions.RetryCountExceededException(msg, e);
            }
            log.LogError($"AmazonS3Operations::{methodName}:: Error message: {innerException.Message}");
            log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
            // Blocks the calling thread for the same fixed delay on every attempt; the delay does
            // not grow.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        protected override object GetStorageType(S3Object item)
        {
            // Returns the S3 location for every object, whatever its properties.
            return WasabiItemLocation.S3;
        }
    }
}
