/*
 * Uploads file parts to S3-compatible storage on top of S3UploadPartsRequestProcessor, using its
 * request queue, progress object and timeout fields. When a part fails,
 * HandleExceptionAndThrowAsync asks HandleExceptionAsync to classify the error as Rethrow, Retry
 * or None. A missing bucket or file and IO or access errors are fatal. A cancelled token reports
 * the upload as cancelled, while unrequested cancellations, lost connections and wrapped HTTP or
 * S3 errors grow the timeout and retry. Retry waits out the throttling delay and re-enqueues the
 * same request, while Rethrow maps S3 error codes to typed not-found exceptions.
 */
using CloudInteractionManager.S3Compatible.Base;
using Amazon.S3;
using Amazon.S3.Model;
using Common;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.S3Compatible.Exceptions;
using System.IO;
using CloudInteractionManager.S3Compatible.Interfaces;
using Amazon.S3.Transfer;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleUploadPartRequestProcessor :
        S3UploadPartsRequestProcessor<S3CompatibleAuthModel, S3CompatibleUploadProgress>
    {
        public S3CompatibleUploadPartRequestProcessor(IConfiguration configuration,
            IS3ClientStrategy clientCreator,
            S3CompatibleAuthModel authModel,
            ILog log,
            long minPartSizeAllowed,
            int maxSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            string uploaderName,
            CloudInteractionManager.S3CompatibleBase.S3.S3UploadAdditionalParameters uploadParameters) :
            base(configuration, clientCreator, authModel, log, minPartSizeAllowed,
                maxSimultaneousNetConnections, throttlingRetryTimeoutSec, uploaderName, uploadParameters)
        {
        }

        protected override
            async Task<CloudInteractionManager.AWS.S3.ExceptionHandlerAction>
            ValidateCredentialsForExceptionHandling()
        {
            // Only S3CompatibleAuthModel credentials are checked; any other auth model falls
            // through to Rethrow.
            if (authModel is S3CompatibleAuthModel credentials)
            {
                var validationManager = new S3CompatibleCloudInteractionValidationManager(log, configuration);

                // Checks the stored access key, secret key, login region, bucket, service URL and
                // signature version through the validation manager.
                var validationResult = await validationManager.ValidateCredentialsAsync(
                    credentials.AccessKey,
                    credentials.SecretKey,
                    credentials.LoginRegion,
                    credentials.Bucket,
                    credentials.ServiceUrl,
                    credentials.SignatureVersion
                    );

                log.LogWarning(
                    $"{nameof(S3CompatibleUploadPartRequestProcessor)}::TaskCanceledException. Checking credentials - {validationResult.S3CredentialsModelValidationEnum}");

                // Ok, IncorrectSignatureVersion and NoInternetConnection count as recoverable: the
                // part timeout grows and the part is retried. Every other validation result leads
                // to Rethrow.
                if (validationResult.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.Ok ||
                    validationResult.S3CredentialsModelValidationEnum ==
                    CloudReplicatorValidationAndErrorCodes.IncorrectSignatureVersion ||
                    validationResult.S3CredentialsModelValidationEnum ==
                    CloudReplicatorValidationAndErrorCodes.NoInternetConnection
                    || validationResult.S3CredentialsModelValidationEnum ==
                    CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);

                    return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Retry;
                }
            }

            return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Rethrow;
        }

        protected override async Task<CloudInteractionManager.AWS.S3.ExceptionHandlerAction> 
            HandleExceptionAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            log.LogDebug($"{nameof(S3CompatibleUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. " +
                $"File path: {request.FilePath}. " +
                $"Error: {e.Message}. Type: {e.GetType().Name}");

            // The innermost exception drives the IO, access, cancellation and HTTP tests, while
            // the outer type and its direct InnerException drive the rest. The order of the tests
            // below therefore decides the action.
            var primaryException = Common.Helpers.ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            if (e.InnerException is { })
            {
                // Replaces a null message or type name with "<empty>" for the debug line.
                static string GetPath(string path)
                {
                    if (path != null)
                    {
                        return path;
                    }

                    return "<empty>";

                }

                // Reads two levels down; the ?. operator keeps a missing second-level exception
                // from throwing.
                var msg2 = GetPath(e.InnerException.InnerException?.Message);
                var msg2Type = GetPath(e.InnerException.InnerException?.GetType()?.Name);

                log.LogDebug($"{nameof(S3CompatibleUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. " +
                    $"File path: {request.FilePath}. " +
                    $"Inner error: {e.InnerException.Message}. " +
                    $"Extended error: {msg2}. Extended error type: {msg2Type}");

            }

            // These fatal cases are tested first, so an innermost IOException or access error is
            // rethrown even when it surfaced during a cancellation.
            if (e is S3BucketNotFoundException
                || e is S3BucketNotFoundException
                || e is FileNotFoundException
                || primaryException is UnauthorizedAccessException
                || primaryException is IOException)
            {
                log.LogDebug($"{nameof(S3CompatibleUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. " +
                    $"File path: {request.FilePath}. Rethrowing.");
                return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Rethrow;
            }
            else if (primaryException is TaskCanceledException)
            {
                log.LogDebug("S3CompatibleUploadPartRequestProcessor::TaskCanceledException occured. " +
                    $"Cancellation token: {token.IsCancellationRequested}. " +
                    $"{request.FilePath}: part {request.PartNumber} - cancelled");

                // A requested cancellation is reported once as finished (Progress 100) with
                // IsCancelled set. The returned None tells the caller neither to rethrow nor to
                // retry.
                if (token.IsCancellationRequested)
                {
                    progress.Progress = 100;
                    progress.Bucket = bucketName;
                    progress.Path = filePath;
                    progress.UploadId = uploadId;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = jobMetaInfo;

                    await OnProgressAsync(progress);

                    return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.None;
                }
                else
                {
                    // A cancellation the token did not request is decided by the credentials
                    // check, which returns Retry or Rethrow.
                    return await ValidateCredentialsForExceptionHandling();
                }
            }
            else if (Common.Helpers.ErrorsHelper.DetectConnectionLostException(e))
            {
                log.LogDebug($"S3CompatibleUploadPartRequestProcessor::Connection lost exception occured. " +
                                $"File path: {request.FilePath}..");
                // Each retry path grows currentTimeout through IncreaseTimeSpan before returning
                // Retry.
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Retry;
            }
            else if (e is AggregateException && primaryException is System.Net.Http.HttpRequestException)
            {
                log.LogDebug($"S3CompatibleUploadPartRequestProcessor::HttpRequestException occured. " +
                                $"File path: {request.FilePath}..");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Retry;
            }

            // These two checks only log the HTTP status code. They do not return, so
            // classification continues below.
            if (e.InnerException is Amazon.Runtime.Internal.HttpErrorResponseException httpResponseException)
            {
                log.LogInfo("S3CompatibleUploadPartRequestProcessor::HttpErrorResponseException exception was occured. " +
                        $"Message: {httpResponseException.Message}. HResult: {httpResponseException.HResult}." +
                    $"Status code: {httpResponseException.Response.StatusCode}");
            }

            if (primaryException is Amazon.Runtime.Internal.HttpErrorResponseException httpResponseException2)
            {
                log.LogInfo("S3CompatibleUploadPartRequestProcessor::HttpErrorResponseException exception was occured. " +
                                $"Message: {httpResponseException2.Message}. HResult: {httpResponseException2.HResult}." +
                                $"Status code: {httpResponseException2.Response.StatusCode}");
            }

            // Because this test comes before the error-code test, an AggregateException whose
            // innermost error is any AmazonS3Exception, NoSuchBucket included, is retried. The
            // code test below applies only when the outer exception is not an AggregateException.
            if (e is AggregateException && primaryException is AmazonS3Exception)
            {
                log.LogDebug($"S3CompatibleUploadPartRequestProcessor::AmazonS3Exception occured. " +
                                $"File path: {request.FilePath}..");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Retry;
            }
            else if (e.InnerException is AmazonS3Exception s3Exception
                     && (s3Exception.ErrorCode == "NoSuchBucket" || s3Exception.ErrorCode == "NoSuchKey"))
            {
                log.LogDebug($"S3CompatibleUploadPartRequestProcessor::AmazonS3Exception occured. " +
                                $"File path: {request.FilePath}. Rethrowing.");
                return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Rethrow;
            }

            // Anything left unmatched is rethrown.
            log.LogDebug($"S3CompatibleUploadPartRequestProcessor::HandleExceptionAsync. " +
                                $"File path: {request.FilePath}. Rethrowing.");

            return CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Rethrow;
        }

        protected override async Task HandleExceptionAndThrowAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            var exceptionAction = await HandleExceptionAsync(e, request, token);
            var primaryException = Common.Helpers.ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            // On cancellation the pending part requests are dropped from the queue, whatever
            // action was chosen.
            if (token.IsCancellationRequested)
            {
                ClearRequestQueue();
            }

            switch (exceptionAction)
            {
                case CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Rethrow:
                    // Any innermost IOException, FileNotFoundException included since it derives
                    // from IOException, surfaces as S3BucketNotFoundException with the innermost
                    // message.
                    if (primaryException is IOException)
                    {
                        throw new S3BucketNotFoundException(primaryException.Message);
                    }
                    else if (e.InnerException is { })
                    {
                        // The as-cast yields null for a non-S3 inner exception, which then falls
                        // through to rethrowing e unchanged.
                        var innerException = e.InnerException as AmazonS3Exception;

                        if (innerException is { })
                        {
                            if (innerException?.ErrorCode == "NoSuchBucket")
                            {
                                throw new S3BucketNotFoundException(primaryException.Message);
                            }
                            else if (innerException?.ErrorCode == "NoSuchKey")
                            {
                                throw new S3BucketKeyNotFoundException(primaryException.Message);
                            }
                        }
                    }

                    throw e;
                case CloudInteractionManager.AWS.S3.ExceptionHandlerAction.Retry:

                    // A retry re-enqueues the same UploadPartRequest after the throttling delay,
                    // unless the token is cancelled by then. None has no case in this switch, so
                    // it simply returns.
                    if (request is { } && !token.IsCancellationRequested)
                    {
                        log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                        await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        requestsQueue.Enqueue(request);
                    }
                    break;
            }
        }

        protected override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 client, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            var validationManager = new S3CompatibleCloudInteractionValidationManager(log, configuration);
            await validationManager.ValidateFilePathAndBucketsAsync(client,
                filePath,
                bucketName,
                cancellationToken);
        }

        /// <summary>
        /// A missing bucket, a missing file or a task cancellation aborts completion; other
        /// exceptions return normally.
        /// </summary>
        protected override void HandleCompleteRequestException(Exception e)
        {
            if (e is S3BucketNotFoundException
                || e is FileNotFoundException
                || e is TaskCanceledException)
            {
                throw e;
            }
        }

        protected override void HandleInitializeRequestException(Exception e)
        {
            // Initialization is aborted, with a log entry, only for a missing bucket or file;
            // other exceptions return normally.
            if (e is S3BucketNotFoundException || e is FileNotFoundException)
            {
                LogError(e, "Request initializing failed... ");
                throw e;
            }
        }
    }
}
