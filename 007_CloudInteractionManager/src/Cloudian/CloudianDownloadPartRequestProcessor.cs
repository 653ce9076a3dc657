/*
 * Handles the Cloudian side of a part-by-part S3 object download. For each failed part request it
 * decides whether to retry, rethrow or stop, and turns S3 errors into Cloudian exceptions.
 * HandleExceptionAndThrowAsync asks HandleExceptionAsync for an action, then either throws a
 * translated exception or waits the throttling delay and puts the request back on the shared
 * requests queue. Each retry decision also grows currentTimeout, and a cancellation clears the
 * queue and sends a final progress report marked cancelled. Bucket, key and credential checks are
 * handed to CloudianCloudInteractionValidationManager.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Common.Models.Cloudian;
using CloudInteractionManager.S3Compatible.Base;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CloudInteractionManager.Cloudian.Exceptions;
using System.Net.Http;
using System.Threading;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.Helpers;
using CloudInteractionManager.AWS.S3;
using System.IO;
using Common;
using Common.Interfaces;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.AWS;
using CloudInteractionManager.Exceptions;
using Common.Models;
using Common.Models.S3Compatible;

namespace CloudInteractionManager.Cloudian
{
    public class CloudianDownloadPartRequestProcessor : S3DownloadPartRequestProcessor<CloudianDownloadProgress, CloudianAuthModel>
    {
        #region Constructors

        public CloudianDownloadPartRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator, CloudianAuthModel authModel,
            ILog log, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec,
            string jobMetaInfo)
            : base(configuration, clientCreator, authModel, log, filePath, minPartSizeAllowed, maxSimultaneousNetConnections,
            throttlingRetryTimeoutSec, jobMetaInfo)
        {
        }

        /// <summary>
        /// Resume constructor: takes the numbers of parts already downloaded and marks the progress
        /// state as restoring, so progress reports show a resumed download.
        /// </summary>
        public CloudianDownloadPartRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator, CloudianAuthModel authModel,
            ILog log, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec,
            List<int> downloadedParts, string jobMetaInfo)
            : base(configuration, clientCreator, authModel, log, filePath, minPartSizeAllowed, maxSimultaneousNetConnections,
            throttlingRetryTimeoutSec, downloadedParts, jobMetaInfo)
        {
            downloadProgressState = CloudianDownloadProgressState.RestoreFromS3;
        }

        #endregion

        /// <summary>
        /// Re-runs the full credential validation after a timeout. Ok, BucketContainsRules and
        /// NoInternetConnection are all taken to mean the credentials still work, so the timeout
        /// grows and the part is retried; any other result, or an auth model that is not Cloudian,
        /// gives Rethrow.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            CloudianAuthModel cloudianAuthModel = this.authModel as CloudianAuthModel;
            if (cloudianAuthModel != null)
            {
                CloudianCloudInteractionValidationManager validator = new CloudianCloudInteractionValidationManager(this.log, configuration);
                S3CredentialsModelValidationResult credentialsValidationResultModel = await validator.ValidateCredentialsAsync(cloudianAuthModel.AccessKey,
                                                                                cloudianAuthModel.SecretKey, cloudianAuthModel.LoginRegion,
                                                                                cloudianAuthModel.Bucket, cloudianAuthModel.ServiceUrl);

                log.LogWarning($"{nameof(CloudianDownloadPartRequestProcessor)}::TaskCanceledException. Checking credentials - {credentialsValidationResultModel.S3CredentialsModelValidationEnum}");
                if (credentialsValidationResultModel.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.Ok ||
                   credentialsValidationResultModel.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketContainsRules ||
                   credentialsValidationResultModel.S3CredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match decides: missing bucket or key,
        /// cancellation, lost connection, wrapped HTTP error, wrapped S3 error, directly inner S3
        /// error, stream copy failure. Anything else is rethrown.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, GetObjectRequest request, CancellationToken token)
        {
            log.LogInfo($"CloudianDownloadPartRequestProcessor::HandleExceptionAsync. Error: {e.Message}. Type: {e.GetType().Name}");

            Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                        
            // Missing bucket or key cannot be fixed by retrying, so these are rethrown before any
            // timeout or connection handling.
            if (e is CloudianBucketNotFoundException || e is CloudianBucketKeyNotFoundException ||
                e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                log.LogWarning("CloudianDownloadPartRequestProcessor::Bucket or bucket key was not found.");
                return ExceptionHandlerAction.Rethrow;
            }

            // The innermost exception is checked because HTTP timeouts usually arrive wrapped.
            if (innerMostException is TaskCanceledException)
            {
                log.LogInfo($"CloudianDownloadPartRequestProcessor::TaskCanceledException occured. Cancellation token:" +
                    $" {token.IsCancellationRequested}. {request.Key}: part {request.ByteRange.FormattedByteRange} - cancelled");

                // A requested cancellation sends one last report at 100 percent with IsCancelled
                // set and returns None, so neither a retry nor a rethrow follows.
                if (token.IsCancellationRequested)
                {
                    progress.ProgressPercent = 100;
                    progress.PartSize = this.partSize;
                    // The part number is derived from the file and part sizes through FileHelper
                    // rather than from the request that failed.
                    progress.PartNumber = FileHelper.GetPartNumber(this.fileSize, this.partSize);
                    progress.Bucket = this.bucketName;
                    progress.Path = this.filePath;
                    progress.DownloadProgressState = this.downloadProgressState;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = this.jobMetaInfo;

                    // Passes CancellationToken.None instead of the token that has already fired.
                    await OnProgressAsync(progress, CancellationToken.None);
                    return ExceptionHandlerAction.None;
                }
                else
                {                    
                    // A timeout without cancellation runs the credential re-check for its timeout
                    // increase; its returned action is not used, and the checks below still run.
                    await ValidateCredentialsForExceptionHandling();
                }
            }
           
            // A lost connection is always retried with a longer timeout, whatever exception type
            // carries it.
            if (ErrorsHelper.DetectConnectionLostException(e))
            {
                log.LogWarning($"CloudianDownloadPartRequestProcessor::HttpRequestException occured. {request.Key}. part: {request.ByteRange.FormattedByteRange}");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
                        
            // An AggregateException wrapping an HTTP error anywhere inside it is treated as
            // transient and retried.
            if ((e is AggregateException) && innerMostException is HttpRequestException)
            {
                log.LogDebug($"CloudianDownloadPartRequestProcessor::HttpRequestException occured. {request.Key}.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
                                    
            if ((e is AggregateException) && (innerMostException is AmazonS3Exception))
            {
                log.LogWarning($"CloudianDownloadPartRequestProcessor::AmazonS3Exception occured. {request.Key}. part: {request.ByteRange.FormattedByteRange}");
                AmazonS3Exception amazonS3Exception = (AmazonS3Exception)innerMostException;

                // Missing bucket, missing key and an unknown access key are final; every other S3
                // error wrapped in an AggregateException is retried.
                if ((amazonS3Exception as AmazonS3Exception)?.ErrorCode == "NoSuchBucket" ||
                     (amazonS3Exception as AmazonS3Exception)?.ErrorCode == "NoSuchKey" ||
                     (amazonS3Exception as AmazonS3Exception)?.ErrorCode == "InvalidAccessKeyId")
                {
                    return ExceptionHandlerAction.Rethrow;
                }

                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            
            // This looks only at the direct inner exception, not the innermost one.
            if ((e.InnerException as AmazonS3Exception) != null)
            {
                if ((e.InnerException as AmazonS3Exception).ErrorCode == "NoSuchBucket" ||
                    (e.InnerException as AmazonS3Exception).ErrorCode == "NoSuchKey")
                {
                    log.LogDebug("CloudianUploadPartRequestProcessor::AmazonS3Exception occured. Rethrowing.");
                    return ExceptionHandlerAction.Rethrow;
                }
            }

            // Failed copies from the response stream into the file are retried with a longer
            // timeout.
            if (e is CopyDataFromCloudianStreamException || e is CopyDataFromS3StreamException)
            {
                log.LogWarning($"CloudianDownloadPartRequestProcessor::CopyDataFromCloudianStreamException occured. {request.Key}. part: {request.ByteRange.FormattedByteRange}");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Turns the chosen action into behaviour: it throws for Rethrow, re-queues for Retry, and
        /// does nothing for None.
        /// </summary>
        protected override async Task HandleExceptionAndThrowAsync(Exception e, GetObjectRequest request, CancellationToken token)
        {
            ExceptionHandlerAction exceptionHandlerAction = await HandleExceptionAsync(e, request, token);

            Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            // Once cancellation is requested, queued part requests are dropped so no new parts
            // start.
            if (token.IsCancellationRequested)
            {
                ClearRequestQueue();
            }

            switch (exceptionHandlerAction)
            {
                case ExceptionHandlerAction.Rethrow:
                    {
                        // An innermost IOException is reported as a missing bucket.
                        if (innerMostException is IOException)
                        {
                              throw new CloudianBucketNotFoundException(innerMostException.Message);
                        }

                        if (e.InnerException != null)
                        {
                            if ((e.InnerException as AmazonS3Exception) != null)
                            {
                                // Only the direct inner S3 error is translated, so NoSuchBucket
                                // and NoSuchKey become the Cloudian bucket and key exceptions.
                                if ((e.InnerException as AmazonS3Exception)?.ErrorCode == "NoSuchBucket")
                                {
                                    throw new CloudianBucketNotFoundException(e.InnerException.Message);
                                }

                                if ((e.InnerException as AmazonS3Exception)?.ErrorCode == "NoSuchKey")
                                {
                                    throw new CloudianBucketKeyNotFoundException(e.InnerException.Message);
                                }
                            }
                        }
                        // Anything not translated above is rethrown as the original exception
                        // object.
                        throw e;
                    }
                case ExceptionHandlerAction.Retry:
                    {
                        // The request goes back on the queue only after the throttling delay, and
                        // only if the download was not cancelled meanwhile.
                        if (request != null && !token.IsCancellationRequested)
                        {
                            log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                            await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));

                            requestsQueue.Enqueue(request);
                        }
                        // The None action falls through to here as well and does nothing.
                        break;
                    }
            }
        }

        protected override string GetDownloadPertRequestProcessorName()
        {
            return nameof(CloudianDownloadPartRequestProcessor);
        }

        /// <summary>
        /// Only bucket and key not-found errors are rethrown; other failures while creating
        /// requests are not raised from here.
        /// </summary>
        protected override void HandleCreateRequestExceptions(Exception e)
        {
            if (e is CloudianBucketNotFoundException || e is CloudianBucketKeyNotFoundException ||
                e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                throw e;
            }
        }
        
        /// <summary>
        /// A new validator is created on each call and checks the bucket and key with the caller's
        /// client and token.
        /// </summary>
        protected override async Task ValidateKeyNameAndBucketAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            CloudianCloudInteractionValidationManager validator = new CloudianCloudInteractionValidationManager(this.log, configuration);
            await validator.ValidateKeyNameAndBucketAsync(s3Client, bucketName, keyName, cancellationToken);
        }

        /// <summary>
        /// Glacier restore is never attempted for Cloudian, so the Glacier progress state is null.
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
        /// Like HandleCreateRequestExceptions, but a FileCreationException is also rethrown, since
        /// the download cannot continue without its target file.
        /// </summary>
        protected override void HandleInitializeRequestsExceptions(Exception e)
        {
            if (e is CloudianBucketNotFoundException || e is S3BucketNotFoundException ||
                   e is S3BucketKeyNotFoundException || e is CloudianBucketKeyNotFoundException ||
                   e is FileCreationException)
            {
                throw e;
            }
        }
    }
}
