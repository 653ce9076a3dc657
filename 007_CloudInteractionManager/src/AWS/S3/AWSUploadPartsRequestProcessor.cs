/*
 * Uploads a file to an AWS S3 bucket in parts, adding AWS error handling to the shared S3 upload
 * processor. When a part fails, HandleExceptionAndThrowAsync gets a Rethrow, Retry or None
 * decision from HandleExceptionAsync. A retry grows currentTimeout, waits the throttling delay and
 * requeues the part, while a cancelled job emits one final cancelled progress event. Missing
 * files, missing buckets and I/O or access failures stop the upload, and I/O failures are rethrown
 * as AWSBucketNotFoundException. Two filter methods decide which exceptions escape request
 * initialization and completion.
 */
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.AWS;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.AWS.S3
{
    public class AWSUploadPartsRequestProcessor : S3UploadPartsRequestProcessor<AWSAuthModel, AWSUploadProgress>
    {
        /// <summary>
        /// Each instance builds its own AWSClientStrategy and passes a fixed processor name to the
        /// base.
        /// </summary>
        public AWSUploadPartsRequestProcessor(IConfiguration configuration, AWSAuthModel authModel, ILog log, 
            string bucketName, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec, 
            AWSUploadAdditionalParameters uploadParameters)
            : base(configuration, new AWSClientStrategy(configuration, log), authModel, log, minPartSizeAllowed, 
                  maxSimultaneousNetConnections, throttlingRetryTimeoutSec, "AWSUploadPartsRequestProcessor",
                  uploadParameters)
        {
        }

        protected override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 client, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            await new AWSCloudInteractionValidationManager(this.log, this.configuration).ValidateFilePathAndBucketsAsync(client, filePath, bucketName, cancellationToken);
        }

        /// <summary>
        /// TaskCanceledException escapes completion here along with the not-found types. Any other
        /// exception returns normally.
        /// </summary>
        protected override void HandleCompleteRequestException(Exception e)
        {
            // S3 specific custom exceptions
            if (e is AWSBucketNotFoundException || e is S3BucketNotFoundException || e is System.IO.FileNotFoundException ||
                e is TaskCanceledException)
            {
                throw e;
            }
        }

        /// <summary>
        /// Matching failures are logged before the rethrow. Other exception types return without
        /// being logged.
        /// </summary>
        protected override void HandleInitializeRequestException(Exception e)
        {
            // AWS custom exceptions
            // These exceptions says that we have to finish the file processing
            // so end up checking the job
            if (e is AWSBucketNotFoundException ||
                e is System.IO.FileNotFoundException ||
                e is S3BucketNotFoundException)
            {
                LogError(e, "Request initializing failed... ");

                throw e;
            }
        }

        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            this.log.LogDebug($"AWSUploadPartsRequestProcessor::HandleExceptionAsync. Error: {e.Message}. Type: {e.GetType().Name}");

            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            // Diagnostics only: up to two levels of inner exceptions are logged, with "<empty>"
            // shown when the second level is missing. This has no effect on the decision below.
            if (e.InnerException != null)
            {
                var extendedError = $"<empty>";
                var extendedErrorType = $"<empty>";
                if (e.InnerException.InnerException != null)
                {
                    extendedErrorType = e.InnerException.InnerException.GetType().Name;
                    extendedError = $"{e.InnerException.InnerException.Message}";
                }

                this.log.LogDebug($"AWSUploadPartsRequestProcessor::HandleExceptionAsync. "
                    + $"Inner error: {e.InnerException.Message}. Extended error: {extendedError}. Extended error type: {extendedErrorType}");
            }

            // AWS custom exceptions:
            // in case file was moved/deleted.
            if (e is AWSBucketNotFoundException ||
                e is S3BucketNotFoundException ||
                e is System.IO.FileNotFoundException ||
                innerMostException is UnauthorizedAccessException ||
                innerMostException is System.IO.IOException)
            {
                // Local file and access problems are checked first. An inner-most IOException is
                // therefore rethrown even when a later branch, such as connection loss, would also
                // have matched.
                this.log.LogDebug($"{nameof(AWSUploadPartsRequestProcessor)}::HandleExceptionAsync. Job id: {this.jobMetaInfo}. Filepath: {request.FilePath}. part number: {request.PartNumber} Rethrowing.");
                return ExceptionHandlerAction.Rethrow;
            }
            else if (e is AggregateException && innerMostException is TaskCanceledException)
            {
                this.log.LogDebug($"{nameof(AWSUploadPartsRequestProcessor)}::TaskCanceledException occured. " +
                    $"Cancellation token: {token.IsCancellationRequested}. Job id: {this.jobMetaInfo}. Filepath: {request.FilePath}. Part number: {request.PartNumber} - cancelled");

                if (token.IsCancellationRequested)
                {
                    // it's occured because our job was cancelled
                    // so reporting 100% cancelled upload and return.
                    this.progress.Progress = 100;
                    this.progress.Bucket = this.bucketName;
                    this.progress.Path = this.filePath;
                    this.progress.UploadId = this.uploadId;
                    this.progress.IsCancelled = true;
                    this.progress.JobMetaInfo = this.jobMetaInfo;

                    await this.OnProgressAsync(this.progress);

                    // None leaves the failed part unqueued. HandleExceptionAndThrowAsync also
                    // clears the queue because the token is cancelled.
                    return ExceptionHandlerAction.None;
                }
                else
                {
                    // A cancellation not caused by the job token is treated as a possible
                    // credential or connectivity problem.
                    return await this.ValidateCredentialsForExceptionHandling();
                }
            }
            else if (ErrorsHelper.DetectConnectionLostException(e))
            {
                this.log.LogDebug($"{nameof(AWSUploadPartsRequestProcessor)}::Connection lost exception occured. Job id: {this.jobMetaInfo}. Filepath: {request.FilePath}. Part number: {request.PartNumber}");

                // Connection loss is tested before the wrapped HttpRequestException case and takes
                // precedence when both match. Either way, the part is retried with a longer
                // timeout.
                this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            else if (e is AggregateException && innerMostException is HttpRequestException)
            {
                this.log.LogDebug($"{nameof(AWSUploadPartsRequestProcessor)}::HttpRequestException occured. Job id: {this.jobMetaInfo}. Filepath: {request.FilePath}. Part number: {request.PartNumber}");

                this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            else if (e is AggregateException && innerMostException is Amazon.S3.AmazonS3Exception)
            {
                this.log.LogDebug($"{nameof(AWSUploadPartsRequestProcessor)}::AmazonS3Exception occured. Job id: {this.jobMetaInfo}. Filepath: {request.FilePath}. Part number: {request.PartNumber}");

                // Unlike the download processor, every wrapped AmazonS3Exception is retried here,
                // whatever its error code.
                this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            this.log.LogDebug($"{nameof(AWSUploadPartsRequestProcessor)}::HandleExceptionAsync.Job id: {this.jobMetaInfo}. Filepath: {request.FilePath}. Part number: {request.PartNumber}. Rethrowing.");
            // for all other cases rethrow the exception:
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// The token is checked after the decision, so cancellation clears the queue even when the
        /// decision was Retry or Rethrow.
        /// </summary>
        protected override async Task HandleExceptionAndThrowAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            var action = await this.HandleExceptionAsync(e, request, token);
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            if (token.IsCancellationRequested)
            {
                this.ClearRequestQueue();
            }

            switch (action)
            {
                case ExceptionHandlerAction.Rethrow:
                    // custom exception needed in case of IOException
                    // because it leads to job termination in returned state Running.
                    // we need AWSBucketNotFoundException because it causes the job termination.
                    if (innerMostException is System.IO.IOException)
                    {
                        // For example, an IOException from reading the local file becomes an
                        // AWSBucketNotFoundException with the same message.
                        throw new AWSBucketNotFoundException(innerMostException.Message);
                    }
                    else if (innerMostException is Amazon.S3.AmazonS3Exception)
                    {
                        Amazon.S3.AmazonS3Exception s3Exception = (Amazon.S3.AmazonS3Exception)innerMostException;
                        if (s3Exception?.ErrorCode == "NoSuchBucket")
                        {
                            throw new AWSBucketNotFoundException(innerMostException.Message);
                        }
                        else if (s3Exception?.ErrorCode == "NoSuchKey")
                        {
                            throw new AWSBucketKeyNotFoundException(innerMostException.Message);
                        }
                    }

                    // Any other rethrow decision throws the original exception object.
                    throw e;
                case ExceptionHandlerAction.Retry:
                    // The part request is reused unchanged. It is requeued only after a fixed
                    // throttlingRetryTimeoutSec wait and only while the request is non-null and
                    // the token is not cancelled.
                    if (request != null && !token.IsCancellationRequested)
                    {
                        this.log.LogWarning($"Retrying::throttling for {this.throttlingRetryTimeoutSec} seconds...  ");
                        await Task.Delay(TimeSpan.FromSeconds(this.throttlingRetryTimeoutSec));
                        this.requestsQueue.Enqueue(request);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Called for a wrapped TaskCanceledException on a live token, to re-check the stored AWS
        /// credentials and bucket.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (this.authModel is AWSAuthModel awsAuthModel)
            {
                S3CredentialsModelValidationResult r = await new AWSCloudInteractionValidationManager(this.log, this.configuration)
                    .ValidateCredentialsAsync(
                        awsAuthModel.AccessKey, awsAuthModel.SecretKey, awsAuthModel.LoginRegion, awsAuthModel.Bucket, awsAuthModel.ServiceUrl);

                this.log.LogWarning($"{nameof(AWSUploadPartsRequestProcessor)}::TaskCanceledException. Checking credentials - {r.S3CredentialsModelValidationEnum}");
                // InvalidCredentials, UploadError and NoInternetConnection lead to a retry with a
                // longer timeout. Any other result, or a non-AWS auth model, leads to Rethrow.
                if (r.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials ||
                    r.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.UploadError ||
                    r.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials ||
                    r.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.InvalidCredentials ||
                    r.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
                {
                    this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }

            return ExceptionHandlerAction.Rethrow;
        }
    }
}
