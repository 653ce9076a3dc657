/*
 * Uploads one local file to an S3-compatible bucket with the AWS SDK's TransferUtility, retrying
 * failed attempts and reporting progress through OnProgressChanged. UploadWithTransferUtilityAsync
 * runs each attempt: subclass validation through ValidateFilePathAndBucketsAsync, then a Standard
 * storage-class upload split into uploadPartSize parts. During the upload, UploadRequesthandler
 * forwards SDK progress. Failures are logged, passed to the shared AmazonS3ExceptionHandler and
 * the subclass hook, then retried after a fixed delay. A cancellation instead raises an
 * IsCancelled event and rethrows. An empty file gets an explicit 100% event once the upload
 * succeeds.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common.Helpers;
using Common.Interfaces;
using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.S3Compatible.Base
{
    /// <summary>
    /// The new() constraint lets the uploader build progress objects; the S3UploadProgress base
    /// supplies Bucket, Path, Progress, IsCancelled, UploadId and JobMetaInfo.
    /// </summary>
    public abstract class S3TransferUtilityUploader<TUploadProgress> where TUploadProgress : S3UploadProgress, new()
    {
        protected string bucketName;
        protected string filePath;
        /// <summary>
        /// Passed as the request's PartSize, which sets the size of each part when the SDK splits
        /// the upload into parts.
        /// </summary>
        protected long uploadPartSize;
        /// <summary>
        /// Total attempts allowed: the failure that brings tryCount up to this value throws
        /// RetryCountExceededException.
        /// </summary>
        protected int maxRetryCount;
        /// <summary>
        /// Seconds to block between attempts.
        /// </summary>
        protected int throttlingRetryTimeout;
        protected string jobMetaInfo;

        protected IAmazonS3 s3Client;
        protected ILog log;
        protected IConfiguration configuration;
        protected IExceptionHandler amazonExceptionHandler;

        /// <summary>
        /// Runs before every attempt inside the retry try, so its failures are counted and retried
        /// like upload failures.
        /// </summary>
        public abstract Task ValidateFilePathAndBucketsAsync(IAmazonS3 amazonS3, string filePath, string bucketName, CancellationToken cancellationToken);

        /// <summary>
        /// Called for every non-cancellation failure, after the shared handler has built its
        /// message and before the retry limit is checked.
        /// </summary>
        protected abstract void HandleTransferUtilityUploadException(Exception e);

        public event EventHandler<TUploadProgress> OnProgressChanged;

        protected S3TransferUtilityUploader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long uploadPartSize,
            int maxRetryCount, int throttlingRetryTimeout, string jobMetaInfo)
        {
            this.log = log;
            this.configuration = configuration;
            this.s3Client = s3Client;
            this.bucketName = bucketName;
            this.uploadPartSize = uploadPartSize;
            this.maxRetryCount = maxRetryCount;
            this.throttlingRetryTimeout = throttlingRetryTimeout;
            this.filePath = filePath;
            this.jobMetaInfo = jobMetaInfo;
            amazonExceptionHandler = new AmazonS3ExceptionHandler(log);
        }

        /// <summary>
        /// Loops over upload attempts until one succeeds; cancellation and the retry limit end it
        /// by throwing, and each exception also passes through the outer catch.
        /// </summary>
        public async Task UploadWithTransferUtilityAsync(CancellationToken cancellationToken)
        {
            TransferUtilityUploadRequest fileTransferUtilityRequest = null;
            try
            {
                int tryCount = 0;
                bool uploadFinishedSuccessfully = false;

                TransferUtility fileTransferUtility = new TransferUtility(s3Client);
                // The object key is only the file name, so any directories in the local path are
                // not part of the stored key.
                string keyName = Path.GetFileName(filePath);

                Stopwatch sw = new Stopwatch();
                sw.Start();

                log.LogInfo($".... Uploading with transfer utility of file '{filePath}' to Bucket '{bucketName}' started");
                do
                {
                    try
                    {
                        await ValidateFilePathAndBucketsAsync(s3Client, filePath, bucketName, cancellationToken);

                        fileTransferUtilityRequest = new TransferUtilityUploadRequest
                        {
                            BucketName = bucketName,
                            FilePath = filePath,
                            StorageClass = S3StorageClass.Standard,
                            PartSize = uploadPartSize,
                            Key = keyName
                        };

                        // Subscribe to the event and provide event handler.
                        fileTransferUtilityRequest.UploadProgressEvent += UploadRequesthandler;

                        await fileTransferUtility.UploadAsync(fileTransferUtilityRequest, cancellationToken);
                        // Has no effect on retries, because the loop ends as soon as
                        // uploadFinishedSuccessfully is set.
                        tryCount = 0;

                        uploadFinishedSuccessfully = true;
                    }
                    catch (Exception e)
                    {
                        Exception currentException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                        // The counter goes up before the limit check: with maxRetryCount 3,
                        // failures 1 and 2 sleep and retry, and failure 3 throws.
                        log.LogError($"Retry count: {++tryCount}");
                        log.LogError($"Uploading with transfer utility failed. Message: {currentException.Message}. HResult: {currentException.HResult}");
                        log.LogError($"Current error type: {e.GetType().Name}." +
                            $" InnerMostException error type: {currentException.GetType().Name}");
                        // Computed before the cancellation check, so the handler also sees
                        // cancellations; the message is reused if the retry limit is hit.
                        string errorMessage = amazonExceptionHandler.HandleException(e, currentException.Message);
                        // Only cancellation from this method's token stops the loop; other
                        // TaskCanceledExceptions, such as timeouts, are retried.
                        if (e is TaskCanceledException && cancellationToken.IsCancellationRequested)
                        {
                            log.LogError($"Task was cancelled... ");
                            // Lets subscribers tell a cancelled upload apart from a failed one; no
                            // Progress value is set on this event.
                            TUploadProgress progress = new TUploadProgress()
                            {
                                Bucket = bucketName,
                                Path = filePath,
                                IsCancelled = true,
                                UploadId = null,
                                JobMetaInfo = jobMetaInfo
                            };
                            OnProgressChanged?.Invoke(this, progress);
                            throw e;
                        }
                        HandleTransferUtilityUploadException(e);
                        if (tryCount >= maxRetryCount)
                        {
                            log.LogError($"Retry count exceeded {maxRetryCount}. Error message: {currentException.Message}");
                            log.LogError(errorMessage);
                            throw new RetryCountExceededException(errorMessage);
                        }
                        // Blocks the thread for the full delay and does not wake on cancellation.
                        Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeout));
                    }
                } while (!uploadFinishedSuccessfully);

                // Reads the file size again after the upload; for a zero-byte file an explicit
                // 100% event is raised here, while larger files report progress only through
                // UploadRequesthandler.
                if (FileHelper.GetFileSize(filePath) == 0)
                {
                    TUploadProgress progressToInvoke = new TUploadProgress()
                    {
                        Bucket = bucketName,
                        Path = filePath,
                        Progress = 100,
                        UploadId = null,
                        JobMetaInfo = jobMetaInfo
                    };
                    OnProgressChanged?.Invoke(this, progressToInvoke);
                }

                sw.Stop();
                log.LogInfo("    Uploading finished.");
                log.LogInfo($"Time elapsed: {sw.Elapsed.TotalSeconds:F2} sec");
            }
            catch (Exception exc)
            {
                Exception currentException = ErrorsHelper.GetInnerMostExceptionOrSelf(exc);
                log.LogError($"Uploading with transfer utility failed. Message: {currentException.Message}." +
                    $"HResult: {currentException.HResult}");
                log.LogError($"Current error type: {exc.GetType().Name}." +
                            $" InnerMostException error type: {currentException.GetType().Name}");
                amazonExceptionHandler.HandleException(exc, currentException.Message);
                // Rethrows the original exception after a second round of logging and handling, so
                // errors from the loop are reported twice.
                throw;
            }
            finally
            {
                // Null only if the first validation threw before any request existed; only the
                // last request built is unsubscribed.
                if (fileTransferUtilityRequest is not null)
                {
                    fileTransferUtilityRequest.UploadProgressEvent -= UploadRequesthandler;
                }
            }
        }

        /// <summary>
        /// Converts each SDK progress callback into a TUploadProgress event that uses PercentDone;
        /// UploadId is always null here.
        /// </summary>
        private void UploadRequesthandler(object sender, UploadProgressArgs uploadProgress)
        {
            TUploadProgress progress = new TUploadProgress()
            {
                Bucket = bucketName,
                Path = filePath,
                Progress = uploadProgress.PercentDone,
                UploadId = null,
                JobMetaInfo = jobMetaInfo
            };

            OnProgressChanged?.Invoke(this, progress);
        }
    }
}
