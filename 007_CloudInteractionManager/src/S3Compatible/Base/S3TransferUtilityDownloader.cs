/*
 * Downloads one object from an S3-compatible bucket to a local file with the AWS SDK's
 * TransferUtility, retrying failed attempts and passing progress to subscribers.
 * DownloadHighLevelAsync drives each attempt: subclasses validate the bucket and key through
 * ValidateKeyNameAndBucketAsync, then the SDK download runs while DownloadRequestHandler turns SDK
 * progress into TDownloadProgress events. After a successful download, DownloadFinished sends a
 * final 100% event. Failures go first to the subclass hook, then to the shared
 * AmazonS3ExceptionHandler, until the retry limit or a cancellation ends the loop.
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
    /// The new() constraint lets the class create progress objects itself; the base type constraint
    /// supplies the Bucket, Path, ProgressPercent and related properties set below.
    /// </summary>
    public abstract class S3TransferUtilityDownloader<TDownloadProgress> where TDownloadProgress : S3DownloadProgress, new()
    {
        protected IAmazonS3 s3Client;
        protected ILog log;
        protected IConfiguration configuration;

        protected string bucketName;
        protected string filePath;
        protected long expectedFileSize;
        protected string jobMetaInfo;
        protected IExceptionHandler amazonExceptionHandler;
        /// <summary>
        /// Copied unchanged into every progress event, so subscribers get back whatever object it
        /// holds.
        /// </summary>
        protected object downloadProgressState;
        /// <summary>
        /// Total attempts allowed: with a value of 3, the third consecutive failure throws instead
        /// of retrying.
        /// </summary>
        protected int retryCountMaxValue;
        protected int throttlingRetryTimeoutSec;

        public event EventHandler<TDownloadProgress> OnProgressChangedProgress;

        /// <summary>
        /// Called first in the retry catch for every failure, cancellation included; if it throws,
        /// the retry logic is skipped and the outer catch handles that exception instead.
        /// </summary>
        protected abstract void HandleTransferUtilityDownloadException(Exception e);

        /// <summary>
        /// Runs at the start of every attempt, so a validation failure is retried and counted like
        /// a failed download.
        /// </summary>
        protected abstract Task ValidateKeyNameAndBucketAsync(IAmazonS3 amazonS3, string bucketName, string keyName, CancellationToken cancellationToken);

        protected S3TransferUtilityDownloader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long expectedFileSize
            , string jobMetaInfo, int maxRetryCount, int throttlingRetryTimeoutSec)
        {
            this.log = log;
            this.configuration = configuration;
            this.s3Client = s3Client;
            this.bucketName = bucketName;
            this.filePath = filePath;
            this.expectedFileSize = expectedFileSize;
            this.jobMetaInfo = jobMetaInfo;
            // Each downloader gets its own handler bound to this log; the retry loop and the outer
            // catch both report errors through it.
            amazonExceptionHandler = new AmazonS3ExceptionHandler(log);
            retryCountMaxValue = maxRetryCount;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
        }

        /// <summary>
        /// Repeats whole download attempts until one succeeds, cancellation is requested, or the
        /// retry limit is reached; every exit by exception passes through the outer catch.
        /// </summary>
        public async Task DownloadHighLevelAsync(CancellationToken cancellationToken)
        {
            TransferUtilityDownloadRequest downloadRequest = null;
            bool downloadFinished = false;
            int retryCount = 0;
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // The object key is only the file name part of the local path, so any directories
                // in filePath play no part in the key.
                string keyName = Path.GetFileName(filePath);
                // One TransferUtility serves all attempts; each attempt builds a fresh request.
                TransferUtility fileTransferUtility = new TransferUtility(s3Client);
                log.LogInfo($".... Downloading with transfer utility of file '{filePath}' from Bucket '{bucketName}' started");
                do
                {
                    try
                    {
                        // Runs inside the inner try, so a validation error takes the same retry
                        // path as a transfer error.
                        await ValidateKeyNameAndBucketAsync(s3Client, bucketName, keyName, cancellationToken);
                        downloadRequest = new TransferUtilityDownloadRequest
                        {
                            BucketName = bucketName,
                            FilePath = filePath,
                            Key = keyName
                        };

                        // Subscribe to the event and provide event handler.
                        downloadRequest.WriteObjectProgressEvent += DownloadRequestHandler;

                        // Download a file and wait for the response.
                        await fileTransferUtility.DownloadAsync(downloadRequest, cancellationToken);

                        // Sent only after DownloadAsync returns without throwing, so the 100%
                        // event marks a completed download.
                        DownloadFinished();
                        downloadFinished = true;

                        log.LogInfo($"Job id:{jobMetaInfo}, filepath: {filePath}   ..... Download finished.");
                        log.LogInfo($"File '{keyName}' from bucket '{bucketName}' was downloaded to path : {filePath}");
                    }
                    catch (Exception e)
                    {
                        HandleTransferUtilityDownloadException(e);
                        // Only a cancellation caused by this method's own token stops retrying at
                        // once; a TaskCanceledException with no cancellation requested, such as a
                        // timeout, is retried.
                        if (e is TaskCanceledException && cancellationToken.IsCancellationRequested)
                        {
                            log.LogError($"Job id:{jobMetaInfo}, filepath: {filePath}. Task was cancelled... ");
                            throw;
                        }

                        // The innermost exception usually carries the most specific message, so it
                        // is used for logging and for the handler.
                        Exception currentException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                        log.LogError($"Job id:{jobMetaInfo}, filepath: {filePath}. Downloading with transfer utility failed. Message: {currentException.Message}");
                        amazonExceptionHandler.HandleException(e, currentException.Message);

                        // The count is raised before the check: with retryCountMaxValue 3,
                        // failures 1 and 2 sleep and retry, and failure 3 throws. A value of 0 or
                        // 1 throws on the first failure.
                        log.LogInfo($"Job id:{jobMetaInfo}, filepath: {filePath}. Retry count: {++retryCount}");
                        if (retryCount >= retryCountMaxValue)
                        {
                            string errorMessage = string.Format("Job id:{0}, filepath: {1}. Retry count exceeded {2}. Error message: {3}", jobMetaInfo, filePath, retryCountMaxValue, currentException.Message);
                            log.LogError(errorMessage);
                            throw new RetryCountExceededException(errorMessage);
                        }
                        // Blocks the current thread for the whole delay and ignores the
                        // cancellation token while waiting.
                        Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                    }
                } while (!downloadFinished);
                sw.Stop();
                log.LogInfo($"Job id:{jobMetaInfo}, filepath: {filePath}.    Downloading finished.");
                log.LogInfo($"Job id:{jobMetaInfo}, filepath: {filePath}. Time elapsed: {sw.Elapsed.TotalSeconds:F2} sec");
            }
            catch (Exception exception)
            {
                // Errors rethrown from the loop, such as RetryCountExceededException or a
                // cancellation, are logged and handled here a second time.
                Exception currentException = ErrorsHelper.GetInnerMostExceptionOrSelf(exception);
                log.LogError($"Job id:{jobMetaInfo}, filepath: {filePath}. Downloading with transfer utility failed. Message: {currentException.Message}");
                string errorMessage = amazonExceptionHandler.HandleException(exception, currentException.Message);
                log.LogError(errorMessage);
                throw exception;
            }
            finally
            {
                // The request stays null if the first validation failed. Only the last request
                // built is detached here.
                if (downloadRequest is not null)
                {
                    downloadRequest.WriteObjectProgressEvent -= DownloadRequestHandler;
                }
            }
        }

        private void DownloadFinished()
        {
            TDownloadProgress progress = new TDownloadProgress
            {
                DownloadProgressState = downloadProgressState,
                DownloadType = CloudInteractionManager.S3CompatibleBase.S3.DownloadType.TransferUtility,
                Bucket = bucketName,
                Path = filePath,
                ProgressPercent = 100,
                JobMetaInfo = jobMetaInfo
            };
            OnProgressChangedProgress?.Invoke(this, progress);
        }

        /// <summary>
        /// Maps each SDK write-progress callback to a TDownloadProgress, using the SDK's
        /// PercentDone as the percentage.
        /// </summary>
        private void DownloadRequestHandler(object sender, WriteObjectProgressArgs progress)
        {
            TDownloadProgress downloadProgress = new TDownloadProgress
            {
                DownloadProgressState = downloadProgressState,
                DownloadType = CloudInteractionManager.S3CompatibleBase.S3.DownloadType.TransferUtility,
                Bucket = bucketName,
                Path = filePath,
                ProgressPercent = progress.PercentDone,
                JobMetaInfo = jobMetaInfo
            };

            OnProgressChangedProgress?.Invoke(this, downloadProgress);
        }
    }
}
