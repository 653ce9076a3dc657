/*
 * Downloads one file in parts by reading byte ranges of a source file (filePath) and writing each
 * range into the same place in a destination file (downloadFilePath), running on the
 * PartsRequestProcessor base. InitializeRequestsAsync validates the credentials and creates a
 * full-size stub file when no parts are recorded yet. It then has the processor manager build the
 * requests, handing it callbacks to clear the queue, enqueue requests and account for parts
 * handled without a read. ExecuteRequestAsync reads one range, HandleResponseAsync writes it and
 * raises progress, and CompleteRequestsAsync reports 100 percent. Failures go through
 * HandleExceptionAsync, which picks Retry, Rethrow or None, and that action is then passed to the
 * manager together with EnqueueRequest and IncreaseRetryCount. Progress, transferredSize and
 * processedPartsCount are shared across all parts.
 */
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.SimpleFileTransfer;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferDownloadPartRequestProcessor : PartsRequestProcessor<SimpleFileTransferDownloadPartRequest, SimpleFileTransferDownloadPartResponse, SimpleFileTransferDownloadProgress>
        {
            private string filePath = string.Empty;
            private string downloadFilePath = string.Empty;
            private long defaultPartSize;
            private long minPartSizeAllowed;
            private int maxSimulatedConnections;
            private long fileSize;
            /// <summary>
            /// Retry counter for parts. The manager increments it through IncreaseRetryCount, and
            /// HandleResponseAsync sets it back to zero after each part it handles successfully.
            /// </summary>
            private int retryCount;
            /// <summary>
            /// The constructor replaces this list with the caller's list, keeping the same
            /// reference. An empty list means no part has been downloaded yet, and that case makes
            /// initialization create the stub file.
            /// </summary>
            private List<int> downloadedParts = new List<int>();
            private int throttlingRetryTimeoutSec;
            private string jobMetaInfo;

            private PartRequestProcessorManager partRequestProcessorManager;
            private SimpleFileTransferProcessorManager sftProcessorManager;
            /// <summary>
            /// Gives the base class the caller's limit on concurrent connections.
            /// </summary>
            protected override int MaxSimultaneousNetConnections { get { return maxSimulatedConnections; } }

            public SimpleFileTransferDownloadPartRequestProcessor(IConfiguration configuration,
                SimpleFileTransferAuthModel authModel,
                ILog log,
                List<int> downloadedParts,
                string filePath,
                string downloadFilePath,
                long defaultPartSize,
                long minPartSizeAllowed,
                int maxSimulatedConnections,
                int throttlingRetryTimeoutSec,
                string jobMetaInfo)
                : base(configuration, authModel, log)
            {
                this.filePath = filePath;
                this.downloadFilePath = downloadFilePath;
                this.defaultPartSize = defaultPartSize;
                this.minPartSizeAllowed = minPartSizeAllowed;
                this.maxSimulatedConnections = maxSimulatedConnections;
                // The list is stored as a reference, not a copy, so the caller and the manager see
                // the same part numbers.
                this.downloadedParts = downloadedParts;
                this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
                this.jobMetaInfo = jobMetaInfo;
                partRequestProcessorManager = new PartRequestProcessorManager(log);
                sftProcessorManager = new SimpleFileTransferProcessorManager(log);
            }

            protected override Task<SimpleFileTransferDownloadPartResponse> ExecuteRequestAsync(SimpleFileTransferDownloadPartRequest request, CancellationToken cancellationToken)
            {
                // Every read gets a fresh manager instance; the instance in the field is used for
                // request creation and exception actions.
                SimpleFileTransferProcessorManager sftProcessorManager = new SimpleFileTransferProcessorManager(log);
                // Returns the read task without awaiting it, so the stopwatch below starts once
                // the read has been issued.
                var response = sftProcessorManager.ReadFile<SimpleFileTransferDownloadPartResponse>(request, filePath, downloadFilePath, cancellationToken);
                // Starts a timer for this request in the stopwatches map shared with the base
                // class, replacing any earlier entry for the same request object.
                stopwatches[request] = new Stopwatch();
                stopwatches[request].Start();
                return response;
            }

            protected override async Task HandleResponseAsync(SimpleFileTransferDownloadPartResponse response, SimpleFileTransferDownloadPartRequest parentRequest, CancellationToken cancellationToken)
            {
                // The size is read again from the request's own FilePath on each response, so
                // every part uses the current length of the source.
                fileSize = FileHelper.GetFileSize(parentRequest?.FilePath);
                try
                {
                    // For a zero-length source nothing is copied, but the part is still counted
                    // and progress is reported as 100.
                    if (fileSize != 0)
                    {
                        using (Stream responseStream = response.InputStream)
                        {
                            // Writes the stream into downloadFilePath between the response's
                            // BytesRangeStart and BytesRangeEnd, passing the current timeout; the
                            // using block disposes the stream even when the copy fails.
                            await CopyStreamToFile(responseStream, currentTimeout, downloadFilePath, response.BytesRangeStart, response.BytesRangeEnd, cancellationToken);
                        }
                    }
                    
                    // A part that completes clears the retry count, so the retry limit applies to
                    // consecutive failures and not to the whole file.
                    retryCount = 0;
                    transferredSize += parentRequest.PartSize;
                    // Example: 48 MiB transferred of 100 MiB gives 48.0, and 1 of 3 bytes gives
                    // 33.33, because the value is rounded to two decimals.
                    totalProgress = fileSize != 0 ? Math.Round((double)transferredSize / (double)fileSize * 100, 2) : 100;
                    progress.BytesRangeStart = parentRequest.BytesRangeStart;
                    progress.BytesRangeEnd = parentRequest.BytesRangeEnd;
                    // Reports the configured part size, not this request's PartSize;
                    // transferredSize above uses the request's size, which can be smaller for the
                    // last part.
                    progress.PartSize = defaultPartSize;
                    progress.PartNumber = partRequestProcessorManager.GetPartNumber(parentRequest.BytesRangeStart, defaultPartSize);
                    progress.ProgressPercent = totalProgress;
                    progress.Path = filePath;
                    progress.DownloadDestinationPath = downloadFilePath;
                    progress.JobMetaInfo = jobMetaInfo;
                    processedPartsCount++;
                    // The same progress object is changed and raised again for every part, so a
                    // subscriber sees only the latest values.
                    await OnProgressAsync(progress, cancellationToken);
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    // Disposes the response whether the copy succeeded or threw.
                    response.Dispose();
                }
            }

            protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
            {
                bool isInitSucceed = false;
                // fileSize is set here before any request runs, because the stub file and the
                // final part number in CompleteRequestsAsync depend on it.
                fileSize = FileHelper.GetFileSize(filePath);
                // This local counter covers only initialization attempts and is separate from the
                // retryCount field used for parts.
                int retryCount = 0;

                // Making sure we got all the chunks
                do
                {
                    try
                    {
						// Credentials are checked again on every attempt, so a credential failure
						// is counted as a retry like any other error.
						await SimpleFileTransferValidationHelper.ValidateCredentialsAndThrow((SimpleFileTransferAuthModel)authModel, true);
                        if (!downloadedParts.Any())
                        {
                            // Pre-sizes the destination to the full source length so that parts
                            // can be written at their offsets in any order. This happens only when
                            // no parts are recorded, which keeps an earlier partial download
                            // intact.
                            await CreateStubFile(downloadFilePath, fileSize);
                        }

                        // The manager receives the already-downloaded part numbers and three
                        // callbacks: one clears the queue, one adds requests under the lock, and
                        // one accounts for parts without copying data.
                        await sftProcessorManager.CreateRequests<SimpleFileTransferDownloadPartRequest, SimpleFileTransferDownloadPartResponse>(
                            downloadedParts,
                            authModel,
                            defaultPartSize,
                            filePath,
                            downloadFilePath,
                            ClearRequestQueue,
                            EnqueueRequest,
                            HandleProcessedResponseAsync,
                            cancellationToken);

                        isInitSucceed = true;
                    }
                    catch(FileCreationException)
                    {
                        // A FileCreationException is rethrown at once and never retried.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Once cancellation is requested the error is rethrown instead of retried.
                        if (cancellationToken.IsCancellationRequested)
                            throw;

                        var error = e.GetInnerMostExceptionOrSelf();
                        partRequestProcessorManager.LogError(e, $"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::Initialize requests");
                        log.LogError($"Retry count: {++retryCount}");

                        // Example: with a limit of 3, the first two failures each sleep and loop
                        // again, and the third reaches 3 and throws RetryCountExceededException
                        // carrying the innermost error's message.
                        if (retryCount >= retryCountMaxValue)
                        {
                            string message = $"Retry count exceeded {retryCountMaxValue}. Error message: {error.Message}";
                            partRequestProcessorManager.LogError(e, message);
                            throw new RetryCountExceededException(message);
                        }

                        // Blocks the current thread for the configured throttling delay before the
                        // next attempt.
                        Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        isInitSucceed = false;
                    }
                } while (!isInitSucceed);
            }

            protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
            {
                progress.ProgressPercent = 100;
                progress.PartSize = defaultPartSize;
                // The part number comes from fileSize, which is the end of the file, so the final
                // report points past the last byte range.
                progress.PartNumber = partRequestProcessorManager.GetPartNumber(fileSize, defaultPartSize);
                progress.DownloadDestinationPath = downloadFilePath;
                progress.Path = filePath;
                progress.JobMetaInfo = jobMetaInfo;
                await OnProgressAsync(progress, cancellationToken);
            }

            protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
            {
                // Only SimpleFileTransferAuthModel credentials can be checked; any other type
                // leads straight to Rethrow.
                if (authModel is SimpleFileTransferAuthModel)
                {
                    var credentialsResult = await SimpleFileTransferValidationHelper.CheckSimpleFileTransferCredentials(authModel as SimpleFileTransferAuthModel, FileHelper.GetFileName(filePath));
                    log.LogWarning($"{nameof(SimpleFileTransferDownloadPartRequestProcessor)}::{nameof(TaskCanceledException)}. Checking credentials - {credentialsResult.SimpleFileTransferValidationResultEnum}");

                    if (credentialsResult.SimpleFileTransferValidationResultEnum == Common.CloudReplicatorValidationAndErrorCodes.Ok)
                    {
                        // Valid credentials mean the failure is treated as a timeout: the timeout
                        // used by later copies is lengthened, and the part is retried.
                        currentTimeout = IncreaseTimeSpan(currentTimeout);
                        return ExceptionHandlerAction.Retry;
                    }
                }
				return ExceptionHandlerAction.Rethrow;
            }

            protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, SimpleFileTransferDownloadPartRequest request, CancellationToken token)
            {
                log.LogInfo($"{nameof(SimpleFileTransferDownloadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. Error: " + e.Message + ". Type: " + e.GetType().Name);
                var downloadedError = e.GetInnerMostExceptionOrSelf();

                // Access denial on the outer exception or its direct inner exception is retried,
                // not rethrown.
                if (e is UnauthorizedAccessException || e.InnerException is UnauthorizedAccessException)
                {
                    log.LogWarning($"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::Directory " + downloadFilePath + " was not found.");
                    return ExceptionHandlerAction.Retry;
                }

                // An innermost IOException that looks like a lost connection is retried.
                if (downloadedError is IOException && downloadedError.DetectConnectionLostException())
                {
                    log.LogWarning($"{nameof(SimpleFileTransferUploadpartRequestProcessor)}:: " + downloadedError.Message);
                    return ExceptionHandlerAction.Retry;
                }

                // The branch is entered when the exception itself, or its direct inner exception,
                // is a TaskCanceledException.
                if (e is TaskCanceledException || e.InnerException is TaskCanceledException)
                {
                    log.LogInfo($"{nameof(SimpleFileTransferDownloadPartRequestProcessor)}::TaskCanceledException occured. Cancellation token: {token.IsCancellationRequested}. " +
                        $"File path: " + request.FilePath + ": " +
                        $"range: {request.BytesRangeStart}-{request.BytesRangeEnd} - cancelled");

                    // A real cancellation raises one last progress marked IsCancelled at 100
                    // percent and empties the queue. It returns None, so the part is neither
                    // retried nor rethrown. The report is sent without the token, which is already
                    // cancelled at this point.
                    if (token.IsCancellationRequested)
                    {
                        progress.ProgressPercent = 100;
                        progress.PartSize = defaultPartSize;
                        progress.PartNumber = partRequestProcessorManager.GetPartNumber(fileSize, defaultPartSize);
                        progress.Path = filePath;
                        progress.DownloadDestinationPath = downloadFilePath;
                        progress.IsCancelled = true;
                        progress.JobMetaInfo = jobMetaInfo;
                        await OnProgressAsync(progress);
                        ClearRequestQueue();
                        return ExceptionHandlerAction.None;
                    }

                    // Reached only for an AggregateException that directly wraps a
                    // TaskCanceledException; a lost connection or an innermost IOException there
                    // is retried.
                    if (e is AggregateException)
                    {
                        int nativeErrorCode = e.GetNativeErrorCode();
                        log.LogInfo($"nativeErrorCode: {nativeErrorCode}");
                        if (e.DetectConnectionLostException() || downloadedError is IOException)
                        {
                            log.LogDebug($"{nameof(SimpleFileTransferUploadpartRequestProcessor)}::{nameof(HandleExceptionAsync)}. Retry.");
                            return ExceptionHandlerAction.Retry;
                        }
                    }
                    // Any other cancellation without a requested token is handled as a possible
                    // timeout through the credential check.
                    return await ValidateCredentialsForExceptionHandling();
                }

                // Every exception not matched above is rethrown.
                return ExceptionHandlerAction.Rethrow;
            }

            protected override async Task HandleExceptionAndThrowAsync(Exception e, SimpleFileTransferDownloadPartRequest request, CancellationToken token)
            {
                var action = await HandleExceptionAsync(e, request, token);
                // The manager carries out the chosen action, using EnqueueRequest to requeue a
                // part and IncreaseRetryCount to count the attempt.
                await sftProcessorManager.HandleExceptionAction(e, request, action, throttlingRetryTimeoutSec, EnqueueRequest, IncreaseRetryCount);
            }

            private Task HandleProcessedResponseAsync(SimpleFileTransferDownloadPartRequest parentRequest, CancellationToken cancellationToken)
            {
                // Runs on a task-pool thread and changes transferredSize, progress and
                // processedPartsCount without copying data or raising OnProgressAsync.
                return Task.Factory.StartNew(() =>
                {
                    fileSize = FileHelper.GetFileSize(parentRequest?.FilePath);
                    transferredSize += parentRequest.PartSize;
                    // Unlike HandleResponseAsync, this has no zero-size branch and divides by
                    // fileSize directly.
                    totalProgress = Math.Round((double)transferredSize / (double)fileSize * 100, 2);
                    progress.BytesRangeStart = parentRequest.BytesRangeStart;
                    progress.BytesRangeEnd = parentRequest.BytesRangeEnd;
                    progress.PartSize = defaultPartSize;
                    progress.PartNumber = partRequestProcessorManager.GetPartNumber(parentRequest.BytesRangeStart, defaultPartSize);
                    progress.ProgressPercent = totalProgress;
                    progress.Path = filePath;
                    progress.JobMetaInfo = jobMetaInfo;
                    processedPartsCount++;
                }, cancellationToken);
            }

            private void EnqueueRequest(SimpleFileTransferDownloadPartRequest request)
            {
                // Takes locker before touching requestsQueue, because this is called both by the
                // manager during request creation and during retries.
                lock (locker)
                {
                    requestsQueue.Enqueue(request);
                }
            }

            private int IncreaseRetryCount()
            {
                // Pre-increment returns the updated count, so the first failure returns 1.
                return ++retryCount;
            }
        }
}
