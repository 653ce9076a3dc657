/*
 * Copies a local file into a destination file in fixed-size parts, running on the inherited
 * parts-processing pipeline. InitializeRequestsAsync validates the destination, pre-sizes it and
 * has the transfer manager queue part requests. ExecuteRequestAsync reads each part, and
 * HandleResponseAsync writes it at its byte range and reports progress. CompleteRequestsAsync
 * sends a closing 100 percent report. Failures go through HandleExceptionAsync, whose chosen
 * action the manager carries out in HandleExceptionAndThrowAsync. The progress object,
 * transferredSize and processedPartsCount are inherited state that every processed part updates.
 */
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.SimpleFileTransfer;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3CompatibleBase.S3;
using CloudInteractionManager.SimpleFileTransfer.Exceptions;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferUploadpartRequestProcessor : PartsRequestProcessor<SimpleFileTransferUploadPartRequest, SimpleFileTransferUploadPartResponse, SimpleFileTransferUploadProgress>
    {
        private Managers.PartRequestProcessorManager partRequestProcessorManager;
        private Managers.SimpleFileTransferProcessorManager sftProcessorManager;
        /// <summary>
        /// Source file that parts are read from; its size drives the progress percentage.
        /// </summary>
        private string filePath = string.Empty;
        /// <summary>
        /// Destination file that parts are written into at their byte offsets.
        /// </summary>
        private string uploadFilePath = string.Empty;
        private string jobMetaInfo = string.Empty;
        /// <summary>
        /// Part numbers already transferred. This list is non-empty only when the resume
        /// constructor restores it, and in that case no stub file is created.
        /// </summary>
        private List<int> uploadedParts = new List<int>();

        protected override int MaxSimultaneousNetConnections
        {
            get
            {
                // Caps concurrent part requests at the value given to the constructor.
                return maxSimulatedConnections;
            }
        }

        private long defaultPartSize;
        private long fileSize;
        private int maxSimulatedConnections;
        private long minPartSizeAllowed;
        /// <summary>
        /// Retry counter for part requests. IncreaseRetryCount bumps it and each successful
        /// response resets it to 0, while InitializeRequestsAsync keeps its own local counter
        /// instead.
        /// </summary>
        private int retryCount;
        private int throttlingRetryTimeoutSec;

        public SimpleFileTransferUploadpartRequestProcessor(IConfiguration configuration, SimpleFileTransferAuthModel authModel, string filepath, string uploadPath, long defaultPartSize, ILog log, long minPartSizeAllowed, int maxSimulatedConnections, int throttlingRetryTimeoutSec, string jobMetaInfo) : base(configuration, authModel, log)
        {
            // A fresh transfer starts with an empty uploadedParts list, so initialization creates
            // the stub destination file first.
            filePath = filepath;
            this.jobMetaInfo = jobMetaInfo;
            uploadFilePath = uploadPath;
            this.maxSimulatedConnections = maxSimulatedConnections;
            this.minPartSizeAllowed = minPartSizeAllowed;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;

            partRequestProcessorManager = new PartRequestProcessorManager(log);
            sftProcessorManager = new SimpleFileTransferProcessorManager(log);

            this.defaultPartSize = defaultPartSize;
        }

        /// <summary>
        /// Constructor for resume
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="authModel"></param>
        /// <param name="uploadPath"></param>
        /// <param name="defaultPartSize"></param>
        /// <param name="log"></param>
        /// <param name="minPartSizeAllowed"></param>
        /// <param name="maxSimulatedConnections"></param>
        /// <param name="throttlingRetryTimeoutSec"></param>
        /// <param name="uploadedParameters"></param>
        public SimpleFileTransferUploadpartRequestProcessor(IConfiguration configuration, SimpleFileTransferAuthModel authModel, string uploadPath, long defaultPartSize, ILog log, long minPartSizeAllowed, int maxSimulatedConnections, int throttlingRetryTimeoutSec, SimpleFileTransferUploadAdditionalParameters uploadedParameters) : base(configuration, authModel, log)
        {
            filePath = uploadedParameters.FilePath;
            jobMetaInfo = uploadedParameters.JobMetaInfo;
            uploadFilePath = uploadPath;
            // Restored part numbers are kept only when present, so an empty saved list behaves
            // like a new transfer.
            if (uploadedParameters.UploadedPartsNumbers.Any())
            {
                uploadedParts = uploadedParameters.UploadedPartsNumbers;

            }
            else
            {
                uploadedParts = new List<int>();
            }
            this.maxSimulatedConnections = maxSimulatedConnections;
            this.minPartSizeAllowed = minPartSizeAllowed;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;

            partRequestProcessorManager = new PartRequestProcessorManager(log);
            sftProcessorManager = new SimpleFileTransferProcessorManager(log);

            // A resumed transfer keeps the part size it was started with. Part numbers are
            // computed from byte offsets and defaultPartSize, so the saved size keeps them in step
            // with the restored list.
            this.defaultPartSize = uploadedParts.Any() ? uploadedParameters.PartSize : defaultPartSize;
        }

        protected override Task<SimpleFileTransferUploadPartResponse> ExecuteRequestAsync(SimpleFileTransferUploadPartRequest request, CancellationToken cancellationToken)
        {
            // Each part is read through its own manager instance rather than the shared
            // sftProcessorManager.
            SimpleFileTransferProcessorManager sftManager = new SimpleFileTransferProcessorManager(log);

            Task<SimpleFileTransferUploadPartResponse> result = sftManager.ReadFile<SimpleFileTransferUploadPartResponse>(request, filePath, uploadFilePath, cancellationToken);

            // A stopwatch per request goes into the inherited stopwatches map, keyed by the
            // request and started once ReadFile has returned its task.
            stopwatches[request] = new System.Diagnostics.Stopwatch();
            stopwatches[request].Start();

            return result;
        }

        protected override async Task HandleResponseAsync(SimpleFileTransferUploadPartResponse response, SimpleFileTransferUploadPartRequest parentRequest, CancellationToken cancellationToken)
        {
            // The source size is read again on every response, so progress follows the file's
            // current length.
            fileSize = FileHelper.GetFileSize(parentRequest?.FilePath);

            try
            {
                // An empty source has nothing to copy, but the part is still counted and progress
                // is set straight to 100.
                if (fileSize != 0)
                {
                    using (var responseStream = response.InputStream)
                    {
                        await CopyStreamToFile(responseStream, currentTimeout, uploadFilePath, response.BytesRangeStart, response.BytesRangeEnd, cancellationToken);
                    }
                }

                // A successful part clears the retry count that IncreaseRetryCount builds up.
                retryCount = 0;

                transferredSize += parentRequest.PartSize;
                // Example: a 1000-byte file has transferredSize 800 after two 400-byte parts,
                // which gives 80.00. The closing 200-byte part brings it to 100.00.
                totalProgress = fileSize != 0 ? Math.Round(((double)transferredSize / fileSize) * 100, 2) : 100;

                progress.ChunkSize = parentRequest.PartSize;
                progress.BytesRangeStart = parentRequest.BytesRangeStart;
                progress.BytesRangeEnd = parentRequest.BytesRangeEnd;
                // The part number is derived from the range start and defaultPartSize.
                progress.PartNumber = partRequestProcessorManager.GetPartNumber(parentRequest.BytesRangeStart, defaultPartSize);
                progress.Progress = totalProgress;
                progress.Path = filePath;
                progress.UploadDestinationPath = uploadFilePath;
                progress.JobMetaInfo = jobMetaInfo;

                processedPartsCount++;

                await OnProgressAsync(progress, cancellationToken);
            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                // The response is disposed in every case, after the using block has already closed
                // its input stream.
                response.Dispose();
            }
        }

        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {

            bool result = false;
            fileSize = FileHelper.GetFileSize(filePath);
            // This local counter shadows the retryCount field and covers only initialization
            // attempts.
            int retryCount = 0;



            do
            {
                try
                {


                    // Validation runs with the disk mark check on, so the destination must exist,
                    // be writable and carry the expected disk mark GUID.
                    await SimpleFileTransferValidationHelper.ValidateCredentialsAndThrow(authModel as SimpleFileTransferAuthModel);
                    if(!uploadedParts.Any())
                    {
                        // Only a fresh transfer pre-sizes the destination to the source length; a
                        // resumed one leaves the existing destination file as it is.
                        await CreateStubFile(uploadFilePath, fileSize);
                    }
                    // The manager receives the restored part numbers, the queue callbacks, and
                    // HandleProcessedResponseAsync, which updates progress without copying data.
                    await sftProcessorManager
                            .CreateRequests<SimpleFileTransferUploadPartRequest, SimpleFileTransferUploadPartResponse>
                            (
                                uploadedParts,
                                authModel,
                                defaultPartSize,
                                filePath,
                                uploadFilePath,
                                ClearRequestQueue,
                                EnqueueRequest,
                                HandleProcessedResponseAsync,
                                cancellationToken
                            );


                    result = true;

                }
                catch (Exception e)
                {
                    // Cancellation, a missing source, stub creation failures and disk mark errors
                    // end initialization at once. Every other error is retried.
                    if (e is TaskCanceledException)
                    {
                        partRequestProcessorManager.LogError(e, $"Task was cancelled... ");
                        throw;
                    }

                    if (e is FileNotFoundException)
                    {
                        log.LogError($"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::File with name: {FileHelper.GetFileName(filePath)} was not found.");
                        throw;
                    }

                    if (e is FileCreationException || e is SimpleFileTransferDiskmarkNotFoundException || e is SimpleFileTransferIncorrectDiskmarkException)
                    {
                        throw;
                    }

                    Exception innerException = e.GetInnerMostExceptionOrSelf();

                    partRequestProcessorManager.LogError(e, $"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::Initialize requests");
                    // Example with retryCountMaxValue 3: the first two failures sleep and loop
                    // again. The third failure reaches 3 and throws RetryCountExceededException
                    // carrying the innermost error message.
                    log.LogError($"Retry count: {++retryCount}");

                    if (retryCount >= retryCountMaxValue)
                    {
                        string error = $"Retry count exceeded {retryCountMaxValue}. Error message: {innerException.Message}";
                        partRequestProcessorManager.LogError(e, error);
                        throw new RetryCountExceededException(error);
                    }
                    else
                    {
                        // After this delay the whole sequence runs again, including credential
                        // validation and stub creation.
                        Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        result = false;
                    }

                }
            } while (!result);

        }

        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {

            progress.Progress = 100;
            // The closing report forces progress to 100 and uses the part number computed for
            // offset fileSize.
            progress.PartNumber = partRequestProcessorManager.GetPartNumber(fileSize, defaultPartSize);
            progress.UploadDestinationPath = uploadFilePath;
            progress.Path = filePath;
            progress.JobMetaInfo = jobMetaInfo;
            await OnProgressAsync(progress, cancellationToken);
        }

        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(System.Exception e, SimpleFileTransferUploadPartRequest request, CancellationToken token)
        {
            // Branch order matters here, because the first matching case decides the action.
            log.LogInfo($"SimpleFileTransferUploadpartRequestProcessor::HandleExceptionAsync. Error: {e.Message}. Type: {e.GetType().Name}");

            Exception innerException = e.GetInnerMostExceptionOrSelf();

            // ClearRequestQueue runs first on a requested cancellation, whatever the exception
            // type.
            if (token.IsCancellationRequested)
            {
                ClearRequestQueue();
            }
            // FileNotFoundException is an IOException, so it is tested before the connection-lost
            // branch and is always rethrown.
            if (e is FileNotFoundException)
            {
                log.LogWarning($"SimpleFileTransferUploadpartRequestProcessor::File was not found.");
                return ExceptionHandlerAction.Rethrow;
            }
            else if (innerException is IOException && innerException.DetectConnectionLostException())
            {
                // A lost connection, detected on the innermost exception, is retried without
                // changing the timeout.
                log.LogWarning($"SimpleFileTransferUploadpartRequestProcessor:: {innerException.Message}");
                return ExceptionHandlerAction.Retry;
            }
            else if (e is UnauthorizedAccessException)
            {
                // Access denial is logged as a missing directory and retried.
                log.LogWarning($"SimpleFileTransferUploadpartRequestProcessor::Directory {uploadFilePath} was not found.");
                return ExceptionHandlerAction.Retry;
            }
            else if (e is CopyDataFromSimpleFileTransferStreamException)
            {
                log.LogWarning($"SimpleFileTransferUploadpartRequestProcessor::CopyDataFromSimpleFileTransferStreamException occured. Bytes range:" +
                    $" {request.BytesRangeStart}-{request.BytesRangeEnd}. Part: {request.PartNumber}");
                // A failed stream copy lengthens the shared currentTimeout, which later copies
                // also use, before retrying.
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            else if (e is TaskCanceledException || e.InnerException is TaskCanceledException)
            {
                log.LogInfo($"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::TaskCanceledException occured. Cancellation token: {token.IsCancellationRequested}. " +
                     "File path: " + request.FilePath + ": " + string.Format($"range: {request.BytesRangeStart}-{request.BytesRangeEnd} - cancelled"));
                // Manual cancellation ends the transfer with a final report flagged IsCancelled,
                // and returns None instead of Retry or Rethrow.
                if (token.IsCancellationRequested)// Operation cancelled manually
                {
                    progress.Progress = 100;
                    progress.PartNumber = partRequestProcessorManager.GetPartNumber(fileSize, defaultPartSize);
                    progress.Path = filePath;
                    progress.UploadDestinationPath = uploadFilePath;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = jobMetaInfo;
                    await OnProgressAsync(progress);
                    ClearRequestQueue();
                    return ExceptionHandlerAction.None;
                }
                else
                {
                    // A cancellation the token did not request is retried only if the destination
                    // check passes.
                    return await ValidateCredentialsForExceptionHandling();
                }

            }
            else if (e is AggregateException)
            {
                // For an AggregateException the native error code is only logged. A retry needs a
                // lost connection or an innermost IOException, and anything else falls through to
                // Rethrow.
                int nativeErrorCode = e.GetNativeErrorCode();
                log.LogInfo($"nativeErrorCode: {nativeErrorCode}");
                if (e.DetectConnectionLostException() || innerException is IOException)
                {
                    log.LogDebug($"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::HandleExceptionAsync. Retry.");

                    return ExceptionHandlerAction.Retry;
                }
            }

            return ExceptionHandlerAction.Rethrow;
        }

        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (authModel is SimpleFileTransferAuthModel)
            {
                // Ok requires the destination path to be set, to exist, and to hold a file with
                // the source file's name. Any other result, or another auth model type, leads to
                // Rethrow.
                SimpleFileTransferValidationResult validationResult = await SimpleFileTransferValidationHelper.CheckSimpleFileTransferCredentials(authModel as SimpleFileTransferAuthModel, FileHelper.GetFileName(filePath));

                log.LogWarning($"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::TaskCanceledException. Checking credentials - {validationResult.SimpleFileTransferValidationResultEnum}");
                if (validationResult.SimpleFileTransferValidationResultEnum == CloudReplicatorValidationAndErrorCodes.Ok)
                {
                    // Each retry after a passing check lengthens currentTimeout again.
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }
            return ExceptionHandlerAction.Rethrow;
        }

        protected override async Task HandleExceptionAndThrowAsync(Exception e, SimpleFileTransferUploadPartRequest request, CancellationToken token)
        {
            ExceptionHandlerAction action = await HandleExceptionAsync(e, request, token);
            // The manager carries out the chosen action and is handed EnqueueRequest,
            // IncreaseRetryCount and the throttling delay.
            await sftProcessorManager.HandleExceptionAction(e, request, action, throttlingRetryTimeoutSec, EnqueueRequest, IncreaseRetryCount);
        }

        private Task HandleProcessedResponseAsync(SimpleFileTransferUploadPartRequest parentRequest, CancellationToken cancellationToken)
        {
            // Runs the same progress bookkeeping as HandleResponseAsync on a separate task, but
            // copies no data, leaves the retry count alone and raises no progress event.
            Task task = Task.Factory.StartNew(() =>
            {

                fileSize = FileHelper.GetFileSize(parentRequest?.FilePath);

                transferredSize += parentRequest.PartSize;
                totalProgress = Math.Round(((double)transferredSize / fileSize) * 100, 2);

                progress.ChunkSize = parentRequest.PartSize;
                progress.BytesRangeStart = parentRequest.BytesRangeStart;
                progress.BytesRangeEnd = parentRequest.BytesRangeEnd;
                progress.PartNumber = partRequestProcessorManager.GetPartNumber(parentRequest.BytesRangeStart, defaultPartSize);
                progress.Progress = totalProgress;
                progress.Path = filePath;
                progress.UploadDestinationPath = uploadFilePath;
                progress.JobMetaInfo = jobMetaInfo;

                processedPartsCount++;


            }, cancellationToken);

            return task;
        }

        private void EnqueueRequest(SimpleFileTransferUploadPartRequest request)
        {
            // The inherited locker guards requestsQueue, because both the manager during
            // initialization and the retry handling enqueue parts.
            lock (locker)
            {
                requestsQueue.Enqueue(request);
            }
        }

        private int IncreaseRetryCount()
        {
            // The pre-increment returns the new count, for example 1 on the first retry after a
            // success.
            return ++retryCount;
        }
    }
}
