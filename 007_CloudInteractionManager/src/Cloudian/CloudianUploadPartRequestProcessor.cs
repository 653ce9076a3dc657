/*
 * Handles failures of individual multipart-upload parts for Cloudian. HandleExceptionAndThrowAsync
 * first asks HandleExceptionAsync to classify an exception as Rethrow, Retry or None, then acts on
 * the result. Rethrow may turn the error into a Cloudian exception; Retry waits and puts the
 * request back on the inherited requestsQueue. Every Retry path first lengthens the inherited
 * currentTimeout through IncreaseTimeSpan. Progress, bucketName, filePath, uploadId and
 * jobMetaInfo are inherited state, written here only when cancellation is reported.
 */
using Microsoft.Extensions.Configuration;
using CloudInteractionManager.Cloudian.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.Cloudian;
using Common.Models.S3Compatible;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.AWS.S3;

namespace CloudInteractionManager.Cloudian
{
    public class CloudianUploadPartRequestProcessor : S3UploadPartsRequestProcessor<CloudianAuthModel, CloudianUploadProgress>
    {
        public CloudianUploadPartRequestProcessor(IConfiguration configuration,
                                                  IS3ClientStrategy clientCreator,
                                                  CloudianAuthModel authModel,
                                                  ILog log,
                                                  long minPartSizeAllowed,
                                                  int maxSimultaneousNetConnections,
                                                  int throttlingRetryTimeoutSec,
                                                  string uploaderName,
                                                  S3UploadAdditionalParameters uploadParameters)
            : base(configuration, clientCreator, authModel, log, minPartSizeAllowed, maxSimultaneousNetConnections, throttlingRetryTimeoutSec, uploaderName, uploadParameters)
        {
        }

        /// <summary>
        /// Runs after a TaskCanceledException that the caller's token did not cause, and checks the
        /// stored credentials again. Results Ok, InvalidCredentials and ValidationFailed lengthen
        /// the timeout and return Retry. Any other result, or an authModel that is not a
        /// CloudianAuthModel, returns Rethrow.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (this.authModel is CloudianAuthModel cloudianAuthModel)
            {
                // The last argument is passed as null.
                S3CredentialsModelValidationResult s3CredentialsModelValidationResult = await new CloudianCloudInteractionValidationManager(log, configuration)
                  .ValidateCredentialsAsync(cloudianAuthModel.AccessKey, cloudianAuthModel.SecretKey, cloudianAuthModel.LoginRegion, cloudianAuthModel.Bucket, cloudianAuthModel.ServiceUrl, null);

                log.LogWarning($"{nameof(CloudianUploadPartRequestProcessor)}::TaskCanceledException. Checking credentials - {s3CredentialsModelValidationResult.S3CredentialsModelValidationEnum}");

                if (s3CredentialsModelValidationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.Ok ||
                    s3CredentialsModelValidationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials ||
                    s3CredentialsModelValidationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.ValidationFailed)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);

                    return ExceptionHandlerAction.Retry;
                }
            }

            return ExceptionHandlerAction.Rethrow;
        }

        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            log.LogDebug("CloudianUploadPartRequestProcessor::HandleExceptionAsync. Error: " + e.Message + ". Type: " + e.GetType().Name);
            // The type checks below look both at e itself and at this innermost exception, so the
            // order of the branches decides which rule wins.
            Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            if (e.InnerException != null)
            {
                // These placeholders keep the log line complete when there is no second-level
                // inner exception.
                string innerExceptionMessage = "<empty>"; 
                string innerExceptionType = "<empty>";
                if (e.InnerException.InnerException != null)
                {
                    innerExceptionType = e.InnerException.InnerException.GetType().Name;
                    innerExceptionMessage = e.InnerException.InnerException.Message;
                }
                log.LogDebug("CloudianUploadPartRequestProcessor::HandleExceptionAsync. Inner error: " + e.InnerException.Message + ". Extended error: " + innerExceptionMessage + ". Extended error type: " + innerExceptionType);
            }
            // These checks come first, so a missing bucket or file, an access error or an
            // innermost IOException is never retried, even if it would also match the
            // connection-lost test below.
            if (e is CloudianBucketNotFoundException || e is S3BucketNotFoundException || e is FileNotFoundException || innerMostException is UnauthorizedAccessException || innerMostException is IOException)
            {
                log.LogDebug("CloudianUploadPartRequestProcessor::HandleExceptionAsync. Rethrowing.");
                return ExceptionHandlerAction.Rethrow;
            }

            if (innerMostException is TaskCanceledException)
            {
                log.LogDebug("CloudianUploadPartRequestProcessor::TaskCanceledException occured. " + $"Cancellation token: {token.IsCancellationRequested}. {request.FilePath}: part {request.PartNumber} - cancelled");
                // When the job token is cancelled, the handler sends a cancelled report with 100%
                // progress and returns None. HandleExceptionAndThrowAsync then neither throws nor
                // queues the request again.
                if (token.IsCancellationRequested)
                {
                    progress.Progress = 100;
                    progress.Bucket = bucketName;
                    progress.Path = filePath;
                    progress.UploadId = uploadId;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = jobMetaInfo;
                    // when upload is cancelled we should notify that by sending cancel flag with 100% progress
                    await OnProgressAsync(progress, default(CancellationToken));
                    return ExceptionHandlerAction.None;
                }

                // A cancelled task without a cancelled token is handled as a possible credential
                // problem, not as an abort.
                return await ValidateCredentialsForExceptionHandling();
            }

            // The result is computed once and used by the next two checks.
            bool isConnectionLostException = ErrorsHelper.DetectConnectionLostException(e);

            // An AggregateException that directly wraps an IOException and counts as a lost
            // connection is handled as an aborted upload. It must stay ahead of the plain
            // connection-lost check, or it would be retried.
            if (e is AggregateException && e.InnerException is IOException && isConnectionLostException)
            {
                log.LogDebug("CloudianUploadPartRequestProcessor::Upload was aborted. Rethrowing");
                return ExceptionHandlerAction.Rethrow;
            }

            if (isConnectionLostException)
            {
                log.LogDebug($"CloudianUploadPartRequestProcessor::Connection lost exception occured. {request.FilePath}.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // HTTP and S3 errors are retried only when they arrive inside an AggregateException.
            // The same errors thrown without that wrapper fall through to the checks below.
            if (e is AggregateException && innerMostException is HttpRequestException)
            {
                log.LogDebug($"CloudianUploadPartRequestProcessor::HttpRequestException occured. {request.FilePath}.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            if (e is AggregateException && innerMostException is AmazonS3Exception)
            {
                log.LogDebug($"CloudianUploadPartRequestProcessor::AmazonS3Exception occured. {request.FilePath}.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);

                return ExceptionHandlerAction.Retry;
            }

            if (e.InnerException is AmazonS3Exception s3Exception)
            {
                // NoSuchBucket and NoSuchKey lead to Rethrow, as does the fallback below.
                // HandleExceptionAndThrowAsync later maps these two codes to distinct Cloudian
                // exceptions.
                if (s3Exception.ErrorCode == "NoSuchBucket" || s3Exception.ErrorCode == "NoSuchKey")
                {
                    log.LogDebug("CloudianUploadPartRequestProcessor::AmazonS3Exception occured. Rethrowing.");
                    return ExceptionHandlerAction.Rethrow;
                }
            }

            log.LogDebug("CloudianUploadPartRequestProcessor::HandleExceptionAsync. Rethrowing.");
            return ExceptionHandlerAction.Rethrow;
        }

        protected override async Task HandleExceptionAndThrowAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            // Classification runs first, so the progress report for cancellation happens before
            // the queue is cleared.
            ExceptionHandlerAction exceptionHandlerAction = await HandleExceptionAsync(e, request, token);
            Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            if (token.IsCancellationRequested)
            {
                // The queue is cleared on cancellation whatever the action is, so no pending part
                // is picked up afterwards.
                ClearRequestQueue();
            }

            switch (exceptionHandlerAction)
            {
                case ExceptionHandlerAction.Rethrow:
                    // Rethrow mapping: an innermost IOException or the code NoSuchBucket becomes
                    // CloudianBucketNotFoundException, and NoSuchKey becomes
                    // CloudianBucketKeyNotFoundException. Anything else is thrown as received.
                    if (innerMostException is IOException)
                    {
                        throw new CloudianBucketNotFoundException(innerMostException.Message);
                    }
                    if (e.InnerException != null)
                    {
                        if (e.InnerException is AmazonS3Exception s3exception)
                        {
                            if (s3exception?.ErrorCode == "NoSuchBucket")
                            {
                                throw new CloudianBucketNotFoundException(innerMostException.Message);
                            }

                            if (s3exception?.ErrorCode == "NoSuchKey")
                            {
                                throw new CloudianBucketKeyNotFoundException(innerMostException.Message);
                            }
                        }
                    }

                    throw e;
                case ExceptionHandlerAction.Retry:
                    // With throttlingRetryTimeoutSec = 30, the request goes back on the queue
                    // after a 30-second wait. Task.Delay gets no token here, so a cancellation
                    // during the wait does not shorten it.
                    if (request != null && !token.IsCancellationRequested)
                    {
                        log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                        await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        requestsQueue.Enqueue(request);
                    }
                    // A None action, as on the cancelled path, also ends here, so the method
                    // returns without throwing.
                    break;
            }
        }

        /// <summary>
        /// Builds a fresh Cloudian validation manager per call, like the transfer-utility uploader
        /// does.
        /// </summary>
        protected override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 client, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            CloudianCloudInteractionValidationManager validationManager =
            new CloudianCloudInteractionValidationManager(log, configuration);

            await validationManager.ValidateFilePathAndBucketsAsync(client, filePath, bucketName, cancellationToken);
        }

        protected override void HandleCompleteRequestException(Exception e)
        {
            // These four types are rethrown, and all others let the method return normally. Unlike
            // the initialize hook, this one also passes TaskCanceledException through and logs
            // nothing.
            if (e is CloudianBucketNotFoundException || e is S3BucketNotFoundException || e is FileNotFoundException || e is TaskCanceledException)
            {
                throw e;
            }
        }

        protected override void HandleInitializeRequestException(Exception e)
        {
            if (e is CloudianBucketNotFoundException || e is FileNotFoundException || e is S3BucketNotFoundException)
            {
                // The error is logged before the rethrow, so the failure is recorded even if a
                // caller later swallows it.
                LogError(e, "Request initializing failed... ");
                throw e;
            }
        }
    }
}
