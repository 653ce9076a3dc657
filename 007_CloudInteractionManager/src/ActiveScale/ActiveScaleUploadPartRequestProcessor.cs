/*
 * Decides the fate of each failed multipart part upload to ActiveScale.
 * HandleExceptionAndThrowAsync asks HandleExceptionAsync for a decision, and that method turns to
 * ValidateCredentialsForExceptionHandling when a part is cancelled by something other than the
 * token. A Retry decision widens the shared currentTimeout, waits the throttle delay and puts the
 * same request back on requestsQueue. A Rethrow decision turns missing-bucket and missing-key
 * errors into ActiveScale exceptions. A cancelled token reports the upload as finished and
 * cancelled through the progress object and clears the request queue.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using CloudInteractionManager.ActiveScale.Exceptions;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.ActiveScale;

namespace CloudInteractionManager.ActiveScale
{
    public class ActiveScaleUploadPartRequestProcessor :
        S3UploadPartsRequestProcessor<ActiveScaleAuthModel, ActiveScaleUploadProgress>
    {
        public ActiveScaleUploadPartRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator, ActiveScaleAuthModel authModel, ILog log, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec, string uploaderName, S3UploadAdditionalParameters uploadParameters) : base(configuration, clientCreator, authModel, log, minPartSizeAllowed, maxSimultaneousNetConnections, throttlingRetryTimeoutSec, uploaderName, uploadParameters)
        {
        }

        #region overrides
        /// <summary>
        /// The default is Rethrow. Retry is chosen only when the credential check returns Ok,
        /// InvalidCredentials or NoInternerConnectionOrIncorrectServiceURL, and any other result
        /// keeps Rethrow.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            ExceptionHandlerAction result = ExceptionHandlerAction.Rethrow;
            // If authModel is not an ActiveScaleAuthModel, no check runs and Rethrow is returned.
            if (this.authModel is ActiveScaleAuthModel credentials)
            {
                var validationManager = new ActiveScaleCloudInteractionValidationManager(log, this.configuration);
                var validationResult = await validationManager.ValidateCredentialsAsync(credentials.AccessKey, credentials.SecretKey, credentials.LoginRegion, credentials.Bucket, credentials.ServiceUrl, null);
                log.LogWarning($"{nameof(ActiveScaleUploadPartRequestProcessor)}::TaskCanceledException. Checking credentials - {validationResult.S3CredentialsModelValidationEnum}");
                if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.Ok ||
                    validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials ||
                    validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternerConnectionOrIncorrectServiceURL)
                {
                    // currentTimeout is widened before the retry is signalled, so the repeated
                    // request runs with the larger value.
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    result = ExceptionHandlerAction.Retry;
                }
            }
            return result;
        }
        /// <summary>
        /// The order of checks matters. Missing resources and local I/O errors are ruled out first,
        /// then cancellation, then network failures. Anything left over is rethrown.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            log.LogDebug("ActiveScaleUploadPartRequestProcessor::HandleExceptionAsync" + ". Error: " + e.Message + ". Type: " + e.GetType().Name);

            Exception rootException = e.GetInnerMostExceptionOrSelf();
            // Logs up to two levels of inner exception. "<empty>" stands in when the second level
            // is absent.
            if (e.InnerException != null)
            {
                string innerRootExceptionErrorMessage = "<empty>";
                string innerRootExceptionType = "<empty>"; 
                if (e.InnerException.InnerException != null)
                {
                    innerRootExceptionType = e.InnerException.InnerException.GetType().Name;
                    innerRootExceptionErrorMessage = e.InnerException.InnerException.Message;
                }
                log.LogDebug("ActiveScaleUploadPartRequestProcessor::HandleExceptionAsync" + ". Inner error: " + e.InnerException.Message + ". Extended error: " + innerRootExceptionErrorMessage +
                                ". Extended error type: " + innerRootExceptionType);
            }

            // The IOException and UnauthorizedAccessException tests apply to the innermost
            // exception. The missing-bucket and missing-file tests apply only to the outer one.
            if (e is ActiveScaleBucketNotFoundException || e is S3BucketNotFoundException
                            || e is FileNotFoundException
                            || rootException is UnauthorizedAccessException || rootException is IOException)
            {
                log.LogDebug("ActiveScaleUploadPartRequestProcessor::HandleExceptionAsync" + ". "
                    + "Rethrowing.");
                return ExceptionHandlerAction.Rethrow;
            }
            if (rootException is TaskCanceledException)
            {
                log.LogDebug("ActiveScaleUploadPartRequestProcessor::" + "TaskCanceledException occured. " +
                                           $"Cancellation token: {token.IsCancellationRequested}. " +
                    $"{request.FilePath}: part {request.PartNumber} - cancelled");
                // When the token is cancelled, progress is set to 100 and marked cancelled with
                // the current bucket, path and upload id, and it is reported once. None is
                // returned, so nothing is rethrown or retried.
                if (token.IsCancellationRequested)
                {
                    progress.Progress = 100.0;
                    progress.Bucket = bucketName;
                    progress.Path = filePath;
                    progress.UploadId = uploadId;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = jobMetaInfo;
                    await OnProgressAsync(progress);
                    return ExceptionHandlerAction.None;
                }
                // A TaskCanceledException without a cancelled token leads to a credential check,
                // which decides between Retry and Rethrow.
                return await ValidateCredentialsForExceptionHandling();
            }
            bool isConnectionLost = e.DetectConnectionLostException();
            // This applies when the direct inner exception is an IOException but the innermost one
            // is not, because a root IOException has already returned above. Combined with a lost
            // connection, the part is not retried.
            if (e is AggregateException && e.InnerException is IOException & isConnectionLost)
            {
                log.LogDebug("ActiveScaleUploadPartRequestProcessor::" + "Upload was aborted. Rethrowing");
                return ExceptionHandlerAction.Rethrow;
            }
            // A lost connection that is not wrapped this way widens the timeout and retries the
            // part.
            if (isConnectionLost)
            {
                log.LogDebug($"ActiveScaleUploadPartRequestProcessor::" + "Connection lost exception occured. " + request.FilePath + ".");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            // HttpRequestException and AmazonS3Exception at the root are retried only when the
            // outer exception is an AggregateException.
            if (e is AggregateException && rootException is HttpRequestException)
            {
                log.LogDebug("ActiveScaleUploadPartRequestProcessor::" + "HttpRequestException occured. " + request.FilePath + ".");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            if (e is AggregateException && rootException is AmazonS3Exception)
            {
                log.LogDebug("ActiveScaleUploadPartRequestProcessor::" + "AmazonS3Exception occured. " + request.FilePath + ".");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // NoSuchBucket and NoSuchKey get their own log line here. The conversion to
            // ActiveScale exceptions happens in HandleExceptionAndThrowAsync.
            if (e.InnerException is AmazonS3Exception innerExceptionAmazonS3Exception)
            {
                if (innerExceptionAmazonS3Exception.ErrorCode == "NoSuchBucket" || innerExceptionAmazonS3Exception.ErrorCode == "NoSuchKey")
                {
                    log.LogDebug("ActiveScaleUploadPartRequestProcessor::" + "AmazonS3Exception occured. Rethrowing.");
                    return ExceptionHandlerAction.Rethrow;
                }
            }

            log.LogDebug("ActiveScaleUploadPartRequestProcessor::HandleExceptionAsync" + ". " + "Rethrowing.");
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// The caller gets one of three outcomes: an exception, the request requeued after a delay,
        /// or a plain return for None.
        /// </summary>
        protected override async Task HandleExceptionAndThrowAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            ExceptionHandlerAction exceptionHandlerAction = await HandleExceptionAsync(e, request, token);
            Exception rootException = e.GetInnerMostExceptionOrSelf();

            // ClearRequestQueue is called whenever the token is cancelled, before the decision is
            // acted on, whatever that decision is.
            if (token.IsCancellationRequested)
            {
                this.ClearRequestQueue();
            }

            switch (exceptionHandlerAction)
            {
                case ExceptionHandlerAction.Rethrow:
                    // An innermost IOException is rethrown as ActiveScaleBucketNotFoundException,
                    // carrying the innermost message.
                    if (rootException is IOException)
                    {
                        throw new ActiveScaleBucketNotFoundException(rootException.Message);
                    }
                    // S3 error codes are read from the direct inner exception only. Unmatched
                    // codes fall through to rethrowing the original exception.
                    if (e.InnerException != null)
                    {
                        if (e.InnerException is AmazonS3Exception innerExceptionAmazonS3Exception)
                        {
                            if (innerExceptionAmazonS3Exception?.ErrorCode == "NoSuchBucket")
                            {
                                throw new ActiveScaleBucketNotFoundException(rootException.Message);
                            }
                            if (innerExceptionAmazonS3Exception?.ErrorCode == "NoSuchKey")
                            {
                                throw new ActiveScaleBucketKeyNotFoundException(rootException.Message);
                            }
                        }
                    }
                    throw e;
                case ExceptionHandlerAction.Retry:
                    // A null request or a cancelled token skips the requeue, so that part is not
                    // tried again.
                    if (request != null && !token.IsCancellationRequested)
                    {
                        log.LogWarning($"Retrying::throttling for {this.throttlingRetryTimeoutSec} seconds...  ");
                        // Task.Delay waits without blocking a thread. The request is requeued only
                        // after the whole throttle period has passed.
                        await Task.Delay(TimeSpan.FromSeconds(this.throttlingRetryTimeoutSec));
                        this.requestsQueue.Enqueue(request);
                    }
                    break;
            }
        }
        
        protected override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 client, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            var validationManager = new ActiveScaleCloudInteractionValidationManager(this.log, this.configuration);
            await validationManager.ValidateFilePathAndBucketsAsync(client, filePath, bucketName, cancellationToken);
        }

        /// <summary>
        /// Direct missing-bucket, missing-file and task-cancelled exceptions are rethrown. Any
        /// other exception returns normally to the caller.
        /// </summary>
        protected override void HandleCompleteRequestException(Exception e)
        {
            if (e is ActiveScaleBucketNotFoundException || e is S3BucketNotFoundException || e is FileNotFoundException)
            {
                throw e;
            }

            // Only the outer type is tested here. A TaskCanceledException wrapped inside another
            // exception is not rethrown by this check.
            if (e is TaskCanceledException)
            {
                throw e;
            }
        }

        /// <summary>
        /// The three matched types are logged through the base LogError helper before being
        /// rethrown. Other exceptions return without logging.
        /// </summary>
        protected override void HandleInitializeRequestException(Exception e)
        {
            if (e is ActiveScaleBucketNotFoundException || e is FileNotFoundException || e is S3BucketNotFoundException)
            {
                this.LogError(e, "Request initializing failed... ");
                throw e;
            }
        }
        #endregion

    }
}
