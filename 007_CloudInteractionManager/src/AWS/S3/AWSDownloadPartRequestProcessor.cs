/*
 * Downloads an object from an AWS S3 bucket in parts, adding AWS-specific validation and error
 * handling to the shared S3 part processor. When a part request fails,
 * HandleExceptionAndThrowAsync asks HandleExceptionAsync for a Rethrow, Retry or None decision and
 * then acts on it. A retry grows the shared currentTimeout, waits a fixed throttling delay and
 * puts the request back on requestsQueue. A rethrow turns missing-bucket, missing-key and I/O
 * failures into the AWS not-found exceptions. A cancelled job is reported once as a finished,
 * cancelled progress event instead of as an error.
 */
using Amazon.S3.Model;
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.AWS;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.AWS.S3
{
    public class AWSDownloadPartRequestProcessor : S3DownloadPartRequestProcessor<AWSDownloadProgress, AWSAuthModel>
    {
        /// <summary>
        /// Starts with an empty list of already downloaded parts. Unlike the other constructor, it
        /// also creates a PartRequestProcessorManager, after the chained constructor has run.
        /// </summary>
        public AWSDownloadPartRequestProcessor(IConfiguration configuration, AWSAuthModel authModel, ILog log, string bucketName, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec, string jobMetaInfo) 
            : this(configuration, authModel, log, bucketName, filePath, minPartSizeAllowed, maxSimultaneousNetConnections, throttlingRetryTimeoutSec, new List<int>(), jobMetaInfo)
        {
            this.partRequestProcessorManager = new PartRequestProcessorManager(this.log);
        }

        /// <summary>
        /// downloadedParts goes to the base unchanged. Each instance gets its own AWSClientStrategy
        /// built from the same configuration and log.
        /// </summary>
        public AWSDownloadPartRequestProcessor(IConfiguration configuration, AWSAuthModel authModel, ILog log, string bucketName, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec, List<int> downloadedParts, string jobMetaInfo)
               : base(configuration, new AWSClientStrategy(configuration, log), authModel, log, filePath, minPartSizeAllowed, maxSimultaneousNetConnections, throttlingRetryTimeoutSec, downloadedParts, jobMetaInfo)
        {
            // Starting state for every progress report. The cancellation branch of
            // HandleExceptionAsync casts this field back to AWSDownloadProgressState, so it must
            // keep holding a value of that enum.
            this.downloadProgressState = AWSDownloadProgressState.RestoreFromS3;
        }

        protected override string GetDownloadPertRequestProcessorName()
        {
            return "AWSDownloadPartRequestProcessor";
        }

        protected override async Task ValidateKeyNameAndBucketAsync(Amazon.S3.IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            // A fresh AWSCloudInteractionValidationManager is created for each call, and any
            // exception it throws propagates to the caller.
            await new AWSCloudInteractionValidationManager(this.log, this.configuration).ValidateKeyNameAndBucketAsync(s3Client, bucketName, keyName, cancellationToken);
        }

        protected override bool IsGlacierSupported()
        {
            // Declares that objects may come from Glacier, which pairs with
            // ReturnRequestedFromGlacierDownloadProgressState below.
            return true;
        }

        /// <summary>
        /// Return the value which is used to identify the case when 
        /// file from Glacier where requested for download.
        /// </summary>
        /// <returns></returns>
        protected override object ReturnRequestedFromGlacierDownloadProgressState()
        {
            return AWSDownloadProgressState.RequestedFromGlacier;
        }

        /// <summary>
        /// Rethrows the not-found and file-creation failures so they escape initialization. Any
        /// other exception returns normally and is left to the caller.
        /// </summary>
        protected override void HandleInitializeRequestsExceptions(System.Exception e)
        {
            if (e is AWSBucketNotFoundException || 
                e is S3BucketNotFoundException ||
                e is S3BucketKeyNotFoundException ||
                e is AWSBucketKeyNotFoundException ||                
                e is FileCreationException)
            {
                // re-throwing the exception
                throw e;
            }
        }

        /// <summary>
        /// Same filter as for initialization but without FileCreationException, so a file-creation
        /// failure here returns normally.
        /// </summary>
        protected override void HandleCreateRequestExceptions(System.Exception e)
        {
            if (e is AWSBucketNotFoundException ||
                e is AWSBucketKeyNotFoundException ||
                e is S3BucketNotFoundException ||
                e is S3BucketKeyNotFoundException)
            {
                // re-throwing the exception
                throw e;
            }
        }

        /// <summary>
        /// Classifies a failed part request. The branch order matters because one exception can
        /// match several tests, and the first match decides.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, GetObjectRequest request, CancellationToken token)
        {
            this.log.LogInfo($"{nameof(AWSDownloadPartRequestProcessor)}::{nameof(this.HandleExceptionAsync)}. Error: {e.Message}. Type: {e.GetType().Name}");

            // Several branches require e to be an AggregateException and then inspect the deepest
            // wrapped exception rather than e itself.
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            // AWSBucketNotFoundException:
            // in case event GetObjectRequest request has invalid BucketName property.
            if (e is AWSBucketNotFoundException ||
                e is AWSBucketKeyNotFoundException ||
                e is S3BucketNotFoundException ||
                e is S3BucketKeyNotFoundException)
            {
                this.log.LogWarning($"{nameof(AWSDownloadPartRequestProcessor)}:: Job id: {this.jobMetaInfo}. File path: {this.filePath}. Part number: {request.PartNumber}." +
                    $" Bucket or bucket key was not found.");
                return ExceptionHandlerAction.Rethrow;
            }
            else if (e is AggregateException && innerMostException is TaskCanceledException)
            {
                this.log.LogInfo($"{nameof(AWSDownloadPartRequestProcessor)}::TaskCanceledException occured. " +
                    $"Job id: {this.jobMetaInfo}. File path: {this.filePath}. Cancellation token: {token.IsCancellationRequested}." +
                    $" Part number: {request.PartNumber}. Range: {request.ByteRange.FormattedByteRange} - cancelled");

                if (token.IsCancellationRequested)
                {
                    // it's occured because the job was cancelled
                    // so reporting 100% cancelled download and return.
                    this.progress.ProgressPercent = 100;
                    this.progress.PartSize = this.partSize;
                    // PartNumber is derived from the whole file size and part size, not from the
                    // failed request.
                    this.progress.PartNumber = FileHelper.GetPartNumber(this.fileSize, this.partSize);
                    this.progress.Bucket = this.bucketName;
                    this.progress.Path = this.filePath;
                    // This cast throws if downloadProgressState holds anything other than an
                    // AWSDownloadProgressState.
                    this.progress.DownloadProgressState = (AWSDownloadProgressState)this.downloadProgressState;
                    this.progress.IsCancelled = true;
                    this.progress.JobMetaInfo = this.jobMetaInfo;

                    await this.OnProgressAsync(this.progress);

                    // With None, HandleExceptionAndThrowAsync neither throws nor requeues, and it
                    // clears the queue because the token is cancelled.
                    return ExceptionHandlerAction.None;
                }
                else
                {
                    // it's TaskCanceledException because of network or something else.
                    // There is no feedback from the source, so checking credentials for the availability:
                    return await this.ValidateCredentialsForExceptionHandling();
                }
            }
            else if (ErrorsHelper.DetectConnectionLostException(e))
            {
                this.log.LogWarning($"{nameof(AWSDownloadPartRequestProcessor)}::HttpRequestException occured." +
                    $" Job id: {this.jobMetaInfo}. File: {request.Key}. Part number:{request.PartNumber}."
                    + $" Range: {request.ByteRange.FormattedByteRange}");

                // Connection-loss detection runs before the wrapped HttpRequestException test, so
                // it wins when both match. Both paths retry with a longer timeout.
                this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            else if (e is AggregateException && innerMostException is HttpRequestException)
            {
                this.log.LogDebug($"{nameof(AWSDownloadPartRequestProcessor)}::HttpRequestException occured. " +
                    $"Job id: {this.jobMetaInfo}. Key: {request.Key}. Part number: {request.PartNumber}");

                this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            else if (e is AggregateException && innerMostException is Amazon.S3.AmazonS3Exception)
            {
                this.log.LogWarning($"AWSDownloadPartRequestProcessor::AmazonS3Exception occured. Job id: {this.jobMetaInfo}. "
                    + $"Key: {request.Key}. Part number: {request.PartNumber}."
                    + $" Range: {request.ByteRange.FormattedByteRange}");

                // The cast cannot fail here, because the branch condition already tested the type.
                Amazon.S3.AmazonS3Exception amazonS3Exception = (Amazon.S3.AmazonS3Exception)innerMostException;

                // A missing bucket, a missing key and a rejected access key are not retried. For
                // example, an inner ErrorCode of NoSuchKey returns Rethrow, and
                // HandleExceptionAndThrowAsync then throws AWSBucketKeyNotFoundException. Any
                // other S3 error code is retried.
                if (amazonS3Exception?.ErrorCode == "NoSuchBucket" ||
                    amazonS3Exception?.ErrorCode == "NoSuchKey" ||
                    amazonS3Exception?.ErrorCode == "InvalidAccessKeyId")
                {
                    return ExceptionHandlerAction.Rethrow;
                }
                else
                {
                    this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }
            else if (e is CopyDataFromAWSStreamException ||
                e is CopyDataFromS3StreamException)
            {
                // Stream-copy failures from the AWS variant and from the generic S3 variant get
                // the same retry treatment.
                this.log.LogWarning(
                    $"{nameof(AWSDownloadPartRequestProcessor)}::{nameof(Exceptions.CopyDataFromAWSStreamException)} " +
                    $"occured. Job id: {this.jobMetaInfo}. " +
                    $"Key: {request.Key}. Part number: {request.PartNumber}. Range: {request.ByteRange.FormattedByteRange}");

                // increase timeout so the next time we will have more time for attempt.
                this.currentTimeout = this.IncreaseTimeSpan(this.currentTimeout);

                return ExceptionHandlerAction.Retry;
            }
            else
            {
                // for all other cases rethrow the exception:
                return ExceptionHandlerAction.Rethrow;
            }
        }

        /// <summary>
        /// Used when a wrapped TaskCanceledException arrives on a token that is not cancelled. The
        /// stored credentials and bucket are checked again to choose between retrying and giving
        /// up.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (this.authModel is AWSAuthModel awsAuthModel)
            {
                S3CredentialsModelValidationResult r = await new AWSCloudInteractionValidationManager(this.log, this.configuration)
                    .ValidateCredentialsAsync(
                        awsAuthModel.AccessKey, awsAuthModel.SecretKey, awsAuthModel.LoginRegion, awsAuthModel.Bucket, awsAuthModel.ServiceUrl);

                this.log.LogWarning($"{nameof(AWSDownloadPartRequestProcessor)}::TaskCanceledException. Checking credentials - {r.S3CredentialsModelValidationEnum}");
                // Retries when the check reports InvalidCredentials, UploadError or
                // NoInternetConnection. Any other result, or an auth model that is not an
                // AWSAuthModel, leads to Rethrow.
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

        /// <summary>
        /// Acts on the decision from HandleExceptionAsync. The inner-most exception is taken again
        /// here to choose which exception type to throw.
        /// </summary>
        protected override async Task HandleExceptionAndThrowAsync(Exception e, GetObjectRequest request, CancellationToken token)
        {
            var action = await this.HandleExceptionAsync(e, request, token);
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            // On cancellation, pending requests are dropped before the switch, whatever the
            // decision was.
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

                    // Everything else, including S3 errors with other codes, is rethrown as the
                    // original exception object.
                    throw e;
                case ExceptionHandlerAction.Retry:
                    // A null request or a cancelled token skips the requeue. Otherwise the same
                    // request object goes back on requestsQueue after throttlingRetryTimeoutSec
                    // seconds; a setting of 30 means a 30-second wait.
                    if (request != null && !token.IsCancellationRequested)
                    {
                        this.log.LogWarning($"Retrying::throttling for {this.throttlingRetryTimeoutSec} seconds...  ");
                        await Task.Delay(TimeSpan.FromSeconds(this.throttlingRetryTimeoutSec));
                        this.requestsQueue.Enqueue(request);
                    }
                    break;
                // None, returned for a cancelled job, needs no further action because the
                // cancelled progress was already reported.
                default:
                    break;
            }
        }
    }
}
