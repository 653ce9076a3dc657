/*
 * Wasabi part-upload processor that decides, for each failed part request, whether to retry,
 * rethrow or stop. HandleExceptionAndThrowAsync asks HandleExceptionAsync for an
 * ExceptionHandlerAction and acts on it. Rethrow maps some errors to Wasabi exceptions and throws,
 * Retry waits and puts the request back on the shared requestsQueue, and None does nothing. Each
 * retry also enlarges currentTimeout through IncreaseTimeSpan, so later attempts get more time.
 * Cancellation by token publishes a cancelled progress record and clears the request queue.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using CloudInteractionManager.Wasabi.Exceptions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.Wasabi;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.Wasabi
{
    public class WasabiUploadPartRequestProcessor : S3UploadPartsRequestProcessor<WasabiAuthModel, WasabiUploadProgress>
    {
        public WasabiUploadPartRequestProcessor(IConfiguration configuration,
            IS3ClientStrategy clientCreator,
            WasabiAuthModel authModel,
            ILog log,
            long minPartSizeAllowed,
            int maxSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            string uploaderName,
            S3UploadAdditionalParameters uploadParameters)
            : base(configuration, clientCreator,
                  authModel, log, minPartSizeAllowed,
                  maxSimultaneousNetConnections,
                  throttlingRetryTimeoutSec,
                  uploaderName,
                  uploadParameters)
        {
        }

        /// <summary>
        /// Used when a part times out without cancellation, to re-check the stored credentials
        /// against the service. Ok, NoInternetConnection and UploadError count as transient and
        /// give Retry with a longer timeout. Any other result, or an auth model that is not a
        /// WasabiAuthModel, gives Rethrow.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (authModel is WasabiAuthModel wasabiAuthModel)
            {
                var wasabiManager = new WasabiCloudInteractionValidationManager(log, configuration);
                var credentialsValidationResult = await wasabiManager.ValidateCredentialsAsync(wasabiAuthModel.AccessKey,
                            wasabiAuthModel.SecretKey,
                            wasabiAuthModel.LoginRegion,
                            wasabiAuthModel.Bucket,
                            wasabiAuthModel.ServiceUrl,
                            null);

                log.LogWarning($"{nameof(WasabiUploadPartRequestProcessor)}::TaskCanceledException. Checking credentials - {credentialsValidationResult.S3CredentialsModelValidationEnum}");
                if (credentialsValidationResult.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.Ok ||
                    credentialsValidationResult.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection ||
                    credentialsValidationResult.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.UploadError)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Classifies the failure without throwing; the first matching branch decides the action.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {
            log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::HandleExceptionAsync. Error: {e.Message}. Type: {e.GetType().Name}");
            var innerException = e.GetInnerMostExceptionOrSelf();
            // Logs the first two levels of inner exceptions, writing '<empty>' when the second
            // level is absent.
            if (e.InnerException != null)
            {                
                var extendedExceptionError = "<empty>";
                var extendedExceptionErrorType = "<empty>";
                if (e.InnerException.InnerException != null)
                {
                    extendedExceptionErrorType = e.InnerException.InnerException.GetType().Name;
                    extendedExceptionError = e.InnerException.InnerException.Message;
                }                
                log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::HandleExceptionAsync. Inner error: {e.InnerException.Message}. Extended error: {extendedExceptionError}. Extended error type: {extendedExceptionErrorType}");
            }
            // A missing bucket or file, denied access and I/O errors are treated as not retryable.
            if (e is WasabiBucketNotFoundException || e is S3BucketNotFoundException ||
                e is FileNotFoundException || innerException is UnauthorizedAccessException ||
                innerException is IOException)
            {
                log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::HandleExceptionAsync. Rethrowing.");
                return ExceptionHandlerAction.Rethrow;
            }
            else if (innerException is TaskCanceledException)
            {
                log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::TaskCanceledException occured. " +
                                $"Cancellation token: {token.IsCancellationRequested}. {request.FilePath}: part {request.PartNumber} - cancelled");                
                // A cancelled token is not reported as an error. The progress record is filled as
                // complete and cancelled and then published, and None stops further handling.
                if (token.IsCancellationRequested)
                {
                    progress.Progress = 100;
                    progress.Bucket = bucketName;
                    progress.Path = filePath;
                    progress.UploadId = uploadId;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = jobMetaInfo;
                    await OnProgressAsync(progress);
                    return ExceptionHandlerAction.None;
                }
                else
                    return await ValidateCredentialsForExceptionHandling();
            }
            else if (e.DetectConnectionLostException())
            {
                log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::Connection lost exception occured. {request.FilePath}.");
                // Each retry branch enlarges currentTimeout before returning Retry.
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            else if (e is AggregateException && innerException is HttpRequestException)
            {
                log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::HttpRequestException occured. {request.FilePath}.");                
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;                
            }
            else if (e is AggregateException && innerException is AmazonS3Exception)
            {
                log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::AmazonS3Exception occured. {request.FilePath}.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;                
            }
            else if (e.InnerException is AmazonS3Exception amazonS3Exception)
            {
                // Both outcomes here end in Rethrow; this branch only adds a specific log line.
                if (amazonS3Exception?.ErrorCode == "NoSuchBucket" || amazonS3Exception?.ErrorCode == "NoSuchKey")
                {
                    log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::AmazonS3Exception occured. Rethrowing.");
                    return ExceptionHandlerAction.Rethrow;
                }
            }            
            log.LogDebug($"{nameof(WasabiUploadPartRequestProcessor)}::HandleExceptionAsync. Rethrowing.");
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Entry point for a failed part. Classification runs first, then the queue is cleared if
        /// the token is cancelled, then the chosen action is carried out. The method returns
        /// normally for Retry and None.
        /// </summary>
        protected override async Task HandleExceptionAndThrowAsync(Exception e, UploadPartRequest request, CancellationToken token)
        {            
            var actionToPerform = await HandleExceptionAsync(e, request, token);
            var innerException = e.GetInnerMostExceptionOrSelf();
            // Clearing runs for every action once the token is cancelled, emptying the queue of
            // pending parts.
            if (token.IsCancellationRequested)
            {
                ClearRequestQueue();
            }
            switch (actionToPerform)
            {                
                case ExceptionHandlerAction.Rethrow:
                    // An innermost IOException is reported as WasabiBucketNotFoundException.
                    if (innerException is IOException)
                        throw new WasabiBucketNotFoundException(innerException.Message);

                    if (e.InnerException != null)
                    {
                        if (e.InnerException is AmazonS3Exception amazonS3Exception)
                        {
                            string errorCode = amazonS3Exception?.ErrorCode;

                            // The new exceptions carry the innermost message, not the message of
                            // the direct inner exception.
                            if (errorCode == "NoSuchBucket")
                            {
                                throw new WasabiBucketNotFoundException(innerException.Message);
                            }
                            else if (errorCode == "NoSuchKey")
                            {
                                throw new WasabiBucketKeyNotFoundException(innerException.Message);
                            }
                        }
                    }
                    throw e;
                case ExceptionHandlerAction.Retry:
                    // A retry needs a request and a live token; otherwise the request is dropped.
                    // The wait does not block the thread, and the request goes to the back of
                    // requestsQueue.
                    if (request != null && !token.IsCancellationRequested)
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
            var cloudInteractionValidationMgr = new WasabiCloudInteractionValidationManager(log, configuration);
            await cloudInteractionValidationMgr.ValidateFilePathAndBucketsAsync(client, filePath, bucketName, cancellationToken);
        }

        protected override void HandleCompleteRequestException(Exception e)
        {
            // Rethrows these types, including TaskCanceledException; any other exception returns
            // so the base class continues.
            if (e is WasabiBucketNotFoundException || e is S3BucketNotFoundException
                  || e is FileNotFoundException || e is TaskCanceledException)
            {
                throw e;
            }
        }

        protected override void HandleInitializeRequestException(Exception e)
        {
            // Same approach for failures while initializing the upload request, with an error log
            // before rethrowing.
            if (e is WasabiBucketNotFoundException || e is FileNotFoundException || e is S3BucketNotFoundException)
            {
                LogError(e, "Request initializing failed... ");
                throw e;
            }
        }
    }
}
