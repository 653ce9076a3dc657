/*
 * Downloads an object part by part from S3-compatible storage, supplying the storage-specific
 * error handling for the shared S3 download-part processor. When a part request fails,
 * HandleExceptionAndThrowAsync asks HandleExceptionAsync for an action: None, Retry or Rethrow.
 * Retry lengthens the inherited currentTimeout, waits throttlingRetryTimeoutSec seconds and
 * enqueues the request again on requestsQueue. Rethrow maps missing buckets, missing keys and I/O
 * errors to S3BucketNotFoundException or S3BucketKeyNotFoundException. A cancelled token reports a
 * final cancelled progress and clears the queue; credential checks reuse
 * S3CompatibleCloudInteractionValidationManager.
 */
using Amazon.Runtime.Internal;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleDownloadPartRequestProcessor : S3DownloadPartRequestProcessor<S3CompatibleDownloadProgress, S3CompatibleAuthModel>
    {
        /// <summary>
        /// Constructor for a new download; every argument passes straight to the base.
        /// </summary>
        public S3CompatibleDownloadPartRequestProcessor(
            IConfiguration configuration,
            IS3ClientStrategy clientCreator,
            S3CompatibleAuthModel authModel,
            ILog log,
            string filePath,
            long minPartSizeAllowed,
            int maxSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            string jobMetaInfo) : base(
                                    configuration,
                                    clientCreator,
                                    authModel,
                                    log,
                                    filePath,
                                    minPartSizeAllowed,
                                    maxSimultaneousNetConnections,
                                    throttlingRetryTimeoutSec,
                                    jobMetaInfo)
        {
        }

        /// <summary>
        /// Constructor for a download that already has finished parts: downloadedParts goes to the
        /// base, and the progress state is set to RestoreFromS3.
        /// </summary>
        public S3CompatibleDownloadPartRequestProcessor(
            IConfiguration configuration,
            IS3ClientStrategy clientCreator,
            S3CompatibleAuthModel authModel,
            ILog log,
            string filePath,
            long minPartSizeAllowed,
            int maxSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            List<int> downloadedParts,
            string jobMetaInfo) : base(
                                       configuration,
                                       clientCreator,
                                       authModel,
                                       log,
                                       filePath,
                                       minPartSizeAllowed,
                                       maxSimultaneousNetConnections,
                                       throttlingRetryTimeoutSec,
                                       downloadedParts,
                                       jobMetaInfo)
        {
            downloadProgressState = Common.Models.S3Compatible.S3CompatibleDownloadProgressState.RestoreFromS3;
        }

        /// <summary>
        /// Runs the full credential validation, including its test upload, after a cancelled part
        /// request. Ok, S3InvalidRegion, InvalidCredentials and NoInternetConnection lengthen
        /// currentTimeout and yield Retry. Any other code, or an authModel that is not an
        /// S3CompatibleAuthModel instance (including null), yields Rethrow.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (authModel is S3CompatibleAuthModel cloudianAuthModel)
            {
                var validationResult = await new S3CompatibleCloudInteractionValidationManager(log, configuration)
                                                    .ValidateCredentialsAsync(cloudianAuthModel.AccessKey,
                                                                            cloudianAuthModel.SecretKey,
                                                                            cloudianAuthModel.LoginRegion,
                                                                            cloudianAuthModel.Bucket,
                                                                            cloudianAuthModel.ServiceUrl,
                                                                            cloudianAuthModel.SignatureVersion);
                log.LogWarning($"{nameof(S3CompatibleDownloadPartRequestProcessor)}" +
                            $"::TaskCanceledException. Checking credentials - {validationResult.S3CredentialsModelValidationEnum}");

                if (validationResult.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.Ok
                    || validationResult.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.S3InvalidRegion
                    || validationResult.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.InvalidCredentials
                    || validationResult.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }

            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Classifies a failed part request. The checks run in order and the first match wins, so a
        /// missing bucket or key is rethrown before any retry rule can apply. Every Retry result
        /// first lengthens currentTimeout through IncreaseTimeSpan.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(
            Exception e,
            GetObjectRequest request,
            CancellationToken token)
        {
            log.LogInfo($"{nameof(S3CompatibleDownloadPartRequestProcessor)}::HandleExceptionAsync. Key: {request.Key}. Error: {e.Message}. Type: {e.GetType().Name}");

            // Exceptions often arrive wrapped, so several checks below look at the innermost
            // exception rather than e itself.
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            if (e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                log.LogWarning($"{nameof(S3CompatibleDownloadPartRequestProcessor)}:: Key: {request.Key}. Bucket or bucket key was not found.");
                return ExceptionHandlerAction.Rethrow;
            }

            if (innerMostException is TaskCanceledException)
            {
                log.LogInfo($"{nameof(S3CompatibleDownloadPartRequestProcessor)}" +
                            $"::TaskCanceledException occured. Key: {request.Key}. " +
                            $" Cancellation token:" +
                            $" {token.IsCancellationRequested}: part {request.ByteRange.FormattedByteRange} - cancelled");
                // A requested cancellation is not treated as a failure. The part is reported at
                // 100 percent with IsCancelled set, and None stops any retry.
                if (token.IsCancellationRequested)
                {
                    progress.ProgressPercent = 100;
                    progress.PartSize = partSize;
                    progress.PartNumber = FileHelper.GetPartNumber(fileSize, partSize);
                    progress.Bucket = bucketName;
                    progress.Path = filePath;
                    progress.DownloadProgressState = (S3CompatibleDownloadProgressState)downloadProgressState;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = jobMetaInfo;
                    await OnProgressAsync(progress);
                    return ExceptionHandlerAction.None;
                }

                // The action returned here is not used; only its timeout increase applies. A
                // TaskCanceledException with no cancellation requested then goes through the
                // checks below and is rethrown if none of them matches.
                await ValidateCredentialsForExceptionHandling();
            }

            // Lost connections are retried with a longer timeout.
            if (e.DetectConnectionLostException())
            {
                log.LogWarning($"{nameof(S3CompatibleDownloadPartRequestProcessor)}::HttpRequestException occured." +
                             $"Key: {request.Key}. part: {request.ByteRange.FormattedByteRange}");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // Only the direct inner exception of an AggregateException is checked here; an HTTP
            // error response is retried whatever its status code.
            if (e is AggregateException && e.InnerException is HttpErrorResponseException httpErrorEx)
            {
                log.LogDebug($"{nameof(S3CompatibleDownloadPartRequestProcessor)}::HttpErrorResponseException occured. Key: {request.Key}. " +
                                 $"Response StatusCode: {httpErrorEx.Response.StatusCode}. Base exception: {httpErrorEx.GetBaseException().Message}");

                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            if (e is AggregateException && innerMostException is HttpRequestException httpException)
            {
                log.LogDebug($"{nameof(S3CompatibleDownloadPartRequestProcessor)}::HttpRequestException occured. Key: {request.Key}.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // NoSuchBucket, NoSuchKey and InvalidAccessKeyId are rethrown so that
            // HandleExceptionAndThrowAsync can map them; all other S3 error codes are retried.
            if (e is AggregateException && innerMostException is AmazonS3Exception)
            {
                log.LogWarning($"{nameof(S3CompatibleDownloadPartRequestProcessor)}::AmazonS3Exception occured. Key: {request.Key}. part: {request.ByteRange.FormattedByteRange}");
                AmazonS3Exception s3Exception = (AmazonS3Exception)e.InnerException;
                if (s3Exception?.ErrorCode == "NoSuchBucket"
                    || s3Exception?.ErrorCode == "NoSuchKey"
                    || s3Exception?.ErrorCode == "InvalidAccessKeyId")
                {
                    return ExceptionHandlerAction.Rethrow;
                }

                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // Same error-code rule for an S3 error wrapped in a non-aggregate exception.
            if (e.InnerException is AmazonS3Exception s3InnerEx)
            {
                if (s3InnerEx.ErrorCode == "NoSuchBucket" || s3InnerEx.ErrorCode == "NoSuchKey" || s3InnerEx?.ErrorCode == "InvalidAccessKeyId")
                {
                    log.LogDebug($"{nameof(S3CompatibleUploadPartRequestProcessor)}::AmazonS3Exception" +
                        $" occured. Key: {request.Key}." +
                        $"  Rethrowing.");
                    return ExceptionHandlerAction.Rethrow;
                }

                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // A failure while copying the response stream is retried, and the same part request is
            // sent again.
            if (e is CopyDataFromS3StreamException)
            {
                log.LogWarning($"{nameof(S3CompatibleDownloadPartRequestProcessor)}::CopyDataFromCloudianStreamException" +
                    $" occured. Key: {request.Key}." +
                    $" Part: {request.ByteRange.FormattedByteRange}");

                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // Anything unrecognised is rethrown.
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Acts on the classification. If cancellation was requested, the pending request queue is
        /// cleared whatever the action is.
        /// </summary>
        protected override async Task HandleExceptionAndThrowAsync(
                    Exception e,
                    GetObjectRequest request,
                        CancellationToken token)
        {
            var action = await HandleExceptionAsync(e, request, token);
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            if (token.IsCancellationRequested)
            {
                ClearRequestQueue();
            }

            switch (action)
            {
                case ExceptionHandlerAction.None:
                    {
                        break;
                    }
                case ExceptionHandlerAction.Rethrow:
                    {
                        // An innermost IOException is reported as a missing bucket.
                        if (innerMostException is IOException)
                        {
                            throw new S3BucketNotFoundException(innerMostException.Message);
                        }

                        // A direct inner NoSuchBucket or NoSuchKey becomes the matching not-found
                        // exception. Anything else, such as InvalidAccessKeyId, is rethrown as
                        // received.
                        if (e.InnerException != null)
                        {
                            if (e.InnerException is AmazonS3Exception s3InnerEx)
                            {
                                if (s3InnerEx?.ErrorCode == "NoSuchBucket")
                                {
                                    throw new S3BucketNotFoundException(e.InnerException.Message);
                                }

                                if (s3InnerEx?.ErrorCode == "NoSuchKey")
                                {
                                    throw new S3BucketKeyNotFoundException(e.InnerException.Message);
                                }
                            }
                        }
                        throw e;
                    }
                case ExceptionHandlerAction.Retry:
                    {
                        // for cancellation of task
                        if (request != null && !token.IsCancellationRequested)
                        {
                            log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                            await Task.Delay(System.TimeSpan.FromSeconds(throttlingRetryTimeoutSec));

                            requestsQueue.Enqueue(request);
                        }

                        break;
                    }
            }
        }

        protected override string GetDownloadPertRequestProcessorName()
        {
            return nameof(S3CompatibleDownloadPartRequestProcessor);
        }

        /// <summary>
        /// Only the two not-found exceptions propagate; this method does not rethrow any other
        /// exception passed to it.
        /// </summary>
        protected override void HandleCreateRequestExceptions(Exception e)
        {
            if (e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                throw e;
            }
        }

        /// <summary>
        /// Delegates to a new validation manager, passing the caller's client and cancellation
        /// token.
        /// </summary>
        protected override async Task ValidateKeyNameAndBucketAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            await new S3CompatibleCloudInteractionValidationManager(log, configuration).ValidateKeyNameAndBucketAsync(s3Client, bucketName, keyName, cancellationToken);
        }

        /// <summary>
        /// Archive restores are not offered for S3-compatible storage, so there is no restore
        /// progress state to report.
        /// </summary>
        protected override bool IsGlacierSupported()
        {
            return false;
        }

        protected override object ReturnRequestedFromGlacierDownloadProgressState()
        {
            return null;
        }

        /// <summary>
        /// Same as HandleCreateRequestExceptions, except that FileCreationException also
        /// propagates.
        /// </summary>
        protected override void HandleInitializeRequestsExceptions(Exception e)
        {
            if (e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException || e is FileCreationException)
            {
                throw e;
            }
        }
    }
}
