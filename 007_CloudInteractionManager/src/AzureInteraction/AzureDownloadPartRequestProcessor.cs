/*
 * Downloads one Azure blob into a local file as byte ranges fetched concurrently, resuming from
 * parts already recorded. InitializeRequestsAsync validates the container and blob, reads the blob
 * size, prepares the local stub file and fills the request queue through CreateRequests.
 * ExecuteRequestAsync opens a ranged stream for a request, and HandleResponseAsync writes it at
 * its offset, updates progress and adapts the per-request timeout. HandleExceptionAsync sorts
 * failures into retry, rethrow or none, and HandleExceptionAndThrowAsync acts on that choice. The
 * request queue and the stopwatch table are changed under the inherited locker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs.Models;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.AzureInteraction.Exceptions;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// Downloads the container's blob named like the local path's file name into that local path,
    /// in ranged parts of partSize bytes fetched in parallel. Parts whose numbers are in
    /// downloadedParts are skipped, so an interrupted download continues where it stopped.
    /// </summary>
    public class AzureDownloadPartRequestProcessor : PartsRequestProcessor<AzureDownloadFileRequest, AzureDownloadFileResponse, AzureDownloadProgress>
    {
        /// <summary>
        /// Local target path. The blob name is its file name, so the blob must carry the same file
        /// name as the local file.
        /// </summary>
        private readonly string filePath;
        private readonly string blobName;
        private readonly string containerName;
        private readonly long partSize;
        private readonly int maxDownloadSimultaneousNetConnections;
        private readonly int throttlingRetryTimeoutSec;
        private readonly string jobMetaInfo;
        private readonly List<int> downloadedParts;
        private readonly PartRequestProcessorManager partRequestProcessorManager;
        /// <summary>
        /// Set from the blob's content length during initialization; used for the part count and
        /// the progress percent.
        /// </summary>
        private long fileSize;
        private int partsCount;
        /// <summary>
        /// Counts consecutive part retries across all parts. Every successfully written part resets
        /// it to zero, so the limit applies to failures in a row.
        /// </summary>
        private int retryCount;

        /// <summary>
        /// Starts a fresh download in which no parts count as done.
        /// </summary>
        public AzureDownloadPartRequestProcessor(IConfiguration configuration, ILog log,
            AuthModelBase authModel,
            string filePath,
            string containerName,
            long partSize,
            int maxDownloadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            string jobMetaInfo)
            : this(configuration, log, authModel, filePath, containerName, partSize, maxDownloadSimultaneousNetConnections, throttlingRetryTimeoutSec, jobMetaInfo, new List<int>())
        {
        }

        public AzureDownloadPartRequestProcessor(IConfiguration configuration, ILog log,
            AuthModelBase authModel,
            string filePath,
            string containerName,
            long partSize,
            int maxDownloadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            string jobMetaInfo,
            List<int> downloadedParts) : base(configuration, authModel, log)
        {
            this.partRequestProcessorManager = new PartRequestProcessorManager(log);
            this.filePath = filePath;
            this.blobName = FileHelper.GetFileName(filePath);
            this.containerName = containerName;
            // The part size is the one the download started with, so the stored part numbers of a
            // resumed download map to the same byte ranges.
            this.partSize = partSize;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            this.jobMetaInfo = jobMetaInfo;
            // A null list is treated as a fresh download.
            this.downloadedParts = downloadedParts ?? new List<int>();
        }

        /// <summary>
        /// This caps how many part requests the base processor runs at once.
        /// </summary>
        protected override int MaxSimultaneousNetConnections => maxDownloadSimultaneousNetConnections;

        protected override async Task<AzureDownloadFileResponse> ExecuteRequestAsync(AzureDownloadFileRequest request, CancellationToken cancellationToken)
        {
            // Parts run concurrently, so the stopwatch table, keyed by request object, is changed
            // under the lock.
            lock (locker)
            {
                stopwatches[request] = new Stopwatch();
                stopwatches[request].Start();
            }

            log.LogInfo($"{nameof(ExecuteRequestAsync)} :: Job id: {jobMetaInfo}. File path: {filePath}. Range: {request.RangeBytesStart} - {request.RangeBytesEnd}");
            // The client is built for each request with the current timeout, so timeout changes
            // made in HandleResponseAsync or the retry paths apply to the next parts.
            var blockBlob = AzureStorageHelper.GetBlockBlobReference((AzureAuthModel)authModel, request.BlobName, currentTimeout);
            // RangeBytesEnd is inclusive, as built in CreateRequests, while HttpRange takes an
            // offset and a length.
            var options = new BlobDownloadOptions
            {
                Range = new HttpRange(request.RangeBytesStart, FileHelper.GetRangeSize(request.RangeBytesStart, request.RangeBytesEnd))
            };
            // The content stream is not read here. It is handed over in the response, which
            // HandleResponseAsync disposes once the part is written or fails.
            var result = await blockBlob.DownloadStreamingAsync(options, cancellationToken);

            return new AzureDownloadFileResponse
            {
                ResponseStream = result.Value.Content,
                RangeBytesStart = request.RangeBytesStart,
                RangeBytesEnd = request.RangeBytesEnd,
                BlobName = request.BlobName
            };
        }

        protected override async Task HandleResponseAsync(AzureDownloadFileResponse response, AzureDownloadFileRequest parentRequest, CancellationToken cancellationToken)
        {
            using (response)
            {
                Stopwatch stopwatch = null;
                lock (locker)
                {
                    // A missing stopwatch only skips the timeout update below; the part is still
                    // written.
                    if (stopwatches.TryGetValue(parentRequest, out stopwatch))
                    {
                        stopwatches.Remove(parentRequest);
                    }
                }

                // Parts are written into the preallocated stub at their byte offsets; if the file is
                // gone there is nowhere to write them, so the whole download stops.
                if (!FileHelper.FileExists(filePath))
                {
                    throw new FileNotFoundException($"File '{filePath}' not found. Download will be cancelled.");
                }

                try
                {
                    // Any failure while copying becomes CopyDataFromAzureStreamException, keeping
                    // the message but no inner exception, and HandleExceptionAsync treats that
                    // type as retriable.
                    await CopyStreamToFile(response.ResponseStream, currentTimeout, filePath, parentRequest.RangeBytesStart, parentRequest.RangeBytesEnd, cancellationToken);
                }
                catch (Exception e)
                {
                    throw new CopyDataFromAzureStreamException(e.Message);
                }

                if (stopwatch != null)
                {
                    stopwatch.Stop();
                    // The next request's timeout is derived from how long this part took, bounded
                    // by the default and maximum per-request limits.
                    currentTimeout = partRequestProcessorManager.CalculateTimeSpan(stopwatch.Elapsed, defaultTimeoutPerRequest, maxAllowedTimeSpanPerRequest.TotalMilliseconds);
                    log.LogInfo($"{nameof(AzureDownloadPartRequestProcessor)}:: Job id: {jobMetaInfo}. File path: {filePath}. Download of range {parentRequest.RangeBytesStart} - {parentRequest.RangeBytesEnd} takes {stopwatch.Elapsed}. Current timeout: {currentTimeout}");
                }
            }

            // The progress counters already include the parts skipped as downloaded, because
            // CreateRequests starts them from those parts.
            var rangeSize = FileHelper.GetRangeSize(parentRequest.RangeBytesStart, parentRequest.RangeBytesEnd);
            retryCount = 0;
            processedPartsCount++;
            transferredSize += rangeSize;
            // Example: 300 of 1000 bytes transferred gives 30 percent, rounded to two decimals.
            totalProgress = Math.Round(transferredSize / (double)fileSize * 100, 2);
            log.LogInfo($"Job id: {jobMetaInfo}. Blob name: {blobName}. Processed parts count: {processedPartsCount} / {partsCount}");
            // The part number is derived from the range start, so each progress event names the
            // part that was just written.
            await ReportProgressAsync(totalProgress, FileHelper.GetPartNumber(parentRequest.RangeBytesStart, partSize), parentRequest.RangeBytesStart, rangeSize, false, cancellationToken);
        }

        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {
            var requestCreated = false;
            var initializeRetryCount = 0;
            log.LogInfo($"{nameof(AzureDownloadPartRequestProcessor)}:: Job id: {jobMetaInfo}. File path: {filePath}. Downloading started.");

            // Initialization is retried as a whole, including validation and the size check, until
            // the queue is built or an error stops it.
            do
            {
                try
                {
                    PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(authModel);
                    var azureCredentials = (AzureAuthModel)authModel;

                    await AzureValidationHelper.ValidateContainerAndBlobNameAndThrow(log, azureCredentials.AccountName, azureCredentials.AccountKey,
                        containerName, blobName, azureCredentials.LoginRegion, cancellationToken);

                    // The properties call uses the current timeout, which grows with each failed
                    // attempt.
                    var blockBlob = AzureStorageHelper.GetBlockBlobReference(azureCredentials, blobName, currentTimeout);
                    BlobProperties properties = await blockBlob.GetPropertiesAsync(cancellationToken: cancellationToken);

                    // An archived blob has to be moved to Hot or Cool before it can be read.
                    if (properties.AccessTier == AccessTier.Archive)
                    {
                        throw new AzureOperationNotPermittedOnAnArchivedBlobException($"This operation is not permitted on an archived blob. Blob '{blobName}' in container '{containerName}' is in Archive Access Tier.");
                    }

                    // The blob's current size decides the stub size and the part layout.
                    fileSize = properties.ContentLength;

                    // A fresh download replaces a local file of another size; a continued one
                    // writes into the file it left, which CreateStubFile checks has the right size.
                    if (!downloadedParts.Any() && FileHelper.FileExists(filePath) && FileHelper.GetFileSize(filePath) != fileSize)
                    {
                        FileHelper.SafeDelete(filePath, out _);
                    }

                    // CreateRequests runs only after the stub exists, so no part is queued before
                    // there is a file to write into.
                    await CreateStubFile(filePath, fileSize);
                    CreateRequests();
                    requestCreated = true;
                }
                catch (Exception e)
                {
                    var innerException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                    log.LogError($"{nameof(AzureDownloadPartRequestProcessor)}::Initialize request failed. Job id: {jobMetaInfo}. File path: {filePath}. Message: {innerException.Message}");
                    log.LogError($"Retry count: {++initializeRetryCount}");

                    // These errors are not retried. The same failure would repeat on every
                    // attempt.
                    if (e is AzureContainerNotFound || e is AzureBlobNotExistException ||
                        e is AzureInvalidCredentialsException || e is AzureOperationNotPermittedOnAnArchivedBlobException ||
                        e is FileCreationException)
                    {
                        partRequestProcessorManager.LogError(e, $"Job id: {jobMetaInfo}. File path: {filePath}. Request initializing ");
                        throw;
                    }

                    // A TaskCanceledException without a cancel request is taken as a timeout and
                    // falls through to be retried.
                    if (e is TaskCanceledException && cancellationToken.IsCancellationRequested)
                    {
                        partRequestProcessorManager.LogError(e, $"Job id: {jobMetaInfo}. File path: {filePath}. Task was cancelled... ");
                        throw;
                    }

                    // Example: with a limit of 3, the third failed attempt throws
                    // RetryCountExceededException instead of waiting again.
                    if (initializeRetryCount >= retryCountMaxValue)
                    {
                        var message = $"Job id: {jobMetaInfo}. File path: {filePath}. Retry count exceeded {retryCountMaxValue}. Error message: {innerException.Message}";
                        log.LogError(message);
                        throw new RetryCountExceededException(message);
                    }

                    // The next attempt gets a longer timeout. The throttling wait uses the
                    // caller's token, so a cancel during the wait ends initialization at once.
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec), cancellationToken);
                }
            }
            while (!requestCreated);
        }

        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {
            // A cancelled download gets no 100% event.
            cancellationToken.ThrowIfCancellationRequested();
            log.LogInfo($"{nameof(CompleteRequestsAsync)}:: Job id: {jobMetaInfo}, File path: {filePath}. Completed! ");
            // A range start and size of 0 mark this final event, and its part number is derived
            // from the blob size.
            await ReportProgressAsync(100, FileHelper.GetPartNumber(fileSize, partSize), 0, 0, false, cancellationToken);
        }

        /// <summary>
        /// Checks whether the stored Azure credentials still validate. If they do, the caller
        /// retries with a longer timeout; otherwise the error is rethrown.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (authModel is AzureAuthModel azureCredentials)
            {
                // The container checked is the one in the stored credentials, not the container
                // this processor downloads from.
                var validationResult = await AzureValidationHelper.ValidateCredentialsAsync(log,
                    azureCredentials.AccountName, azureCredentials.AccountKey,
                    azureCredentials.ContainerName, azureCredentials.LoginRegion);
                log.LogWarning($"{nameof(AzureDownloadPartRequestProcessor)}:: Job id: {jobMetaInfo}. File path: {filePath} Checking credentials - {validationResult.AzureCredentialsModelValidationEnum}");

                if (validationResult.AzureCredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.Ok)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }

            // Credentials of another type, or credentials that fail validation, lead to the
            // original exception being rethrown.
            return ExceptionHandlerAction.Rethrow;
        }

        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, AzureDownloadFileRequest request, CancellationToken cancellationToken)
        {
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            log.LogError($"{nameof(AzureDownloadPartRequestProcessor)}::{nameof(HandleExceptionAsync)} Exception occured. Job id: {jobMetaInfo}. File path: {filePath}. " +
                $"Range: {request?.RangeBytesStart} - {request?.RangeBytesEnd}. Error: {innerMostException.Message}. Type: {innerMostException.GetType().Name}");

            // On caller cancellation the remaining parts are dropped and one final progress event is
            // sent with IsCancelled set.
            if (cancellationToken.IsCancellationRequested)
            {
                // This check comes first, so a TaskCanceledException caused by the cancel is not
                // taken for a timeout below. Returning None makes HandleExceptionAndThrowAsync
                // neither throw nor requeue. The event uses CancellationToken.None because the
                // caller's token is already cancelled.
                ClearRequestQueue();
                await ReportProgressAsync(totalProgress, FileHelper.GetPartNumber(fileSize, partSize), 0, 0, true, CancellationToken.None);
                return ExceptionHandlerAction.None;
            }

            // A missing local file, container or blob will not reappear on retry, so these end the
            // download.
            if (innerMostException is FileNotFoundException || innerMostException is AzureContainerNotFound ||
                innerMostException is AzureBlobNotExistException)
            {
                return ExceptionHandlerAction.Rethrow;
            }

            // A timeout without a cancel request, a lost connection and a broken copy are treated as
            // a slow link: the timeout grows and the part is retried.
            if (e is TaskCanceledException || innerMostException is TaskCanceledException ||
                e is HttpRequestException || e is WebException || e is IOException || e is CopyDataFromAzureStreamException ||
                innerMostException is HttpRequestException || innerMostException is WebException || innerMostException is IOException ||
                ErrorsHelper.DetectConnectionLostException(e))
            {
                // A larger currentTimeout makes the next client built in ExecuteRequestAsync wait
                // longer.
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            if (innerMostException is RequestFailedException requestFailedException)
            {
                // Service-side timeouts and busy responses are retried with a longer timeout.
                if (requestFailedException.ErrorCode == AzureConstants.OperationTimeoutExceptionErrorMessage
                    || requestFailedException.ErrorCode == AzureConstants.ServerBusyExceptionErrorMessage)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }

                // A Forbidden answer is settled by the credential check above.
                if (requestFailedException.Status == (int)HttpStatusCode.Forbidden)
                {
                    return await ValidateCredentialsForExceptionHandling();
                }
            }

            return ExceptionHandlerAction.Rethrow;
        }

        protected override async Task HandleExceptionAndThrowAsync(Exception e, AzureDownloadFileRequest request, CancellationToken token)
        {
            var action = await HandleExceptionAsync(e, request, token);
            // An action of None matches no case, so nothing happens.
            switch (action)
            {
                case ExceptionHandlerAction.Rethrow:
                    throw e;
                case ExceptionHandlerAction.Retry:
                    // A null request cannot be queued again, so a retry does nothing in that case.
                    if (request != null)
                    {
                        // Example: with a limit of 5, four consecutive retries are requeued and
                        // the fifth throws; a successful part in between resets the count.
                        if (++retryCount >= retryCountMaxValue)
                        {
                            var message = $"Job id: {jobMetaInfo}. File path: {filePath}. Retry count exceeded {retryCountMaxValue}. Error message: {ErrorsHelper.GetInnerMostExceptionOrSelf(e).Message}";
                            log.LogError(message);
                            throw new RetryCountExceededException(message);
                        }

                        log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                        // The wait takes no cancellation token, so it always runs its full length.
                        await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        lock (locker)
                        {
                            // The request goes back on the shared queue for the base processor to
                            // pick up again.
                            requestsQueue.Enqueue(request);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Queues one ranged request per part still missing. Parts are numbered from 1, so with a
        /// part size of 100 part 3 covers bytes 200 to 299 (or 200 to 249 for a 250-byte blob).
        /// </summary>
        private void CreateRequests()
        {
            // partsCount counts every part of the blob, including those already downloaded, so the
            // logs compare processed parts against the full total.
            partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);
            log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Size: {fileSize}. Part size: {partSize}. Parts count: {partsCount}. Already downloaded: {downloadedParts.IEnumerableToString(", ")}");

            lock (locker)
            {
                // The queue is emptied first, so no request from an earlier setup remains.
                requestsQueue.Clear();
            }

            // The counters restart from zero and already downloaded parts are added back, so
            // progress resumes from the bytes on disk. Example: a 250-byte blob with part size 100
            // and part 1 done starts at 100 bytes transferred and queues parts 2 and 3. Part 2
            // gets start 100 and end min(250, 200) - 1 = 199.
            transferredSize = 0;
            processedPartsCount = 0;
            for (var partNumber = 1; partNumber <= partsCount; partNumber++)
            {
                var rangeStart = (partNumber - 1) * partSize;
                // Math.Min clips the last part at the blob end, and the end is inclusive.
                var rangeEnd = Math.Min(fileSize, rangeStart + partSize) - 1;
                if (downloadedParts.Contains(partNumber))
                {
                    transferredSize += FileHelper.GetRangeSize(rangeStart, rangeEnd);
                    processedPartsCount++;
                    continue;
                }

                lock (locker)
                {
                    // Only the ranges of missing parts are queued, in ascending part order.
                    requestsQueue.Enqueue(new AzureDownloadFileRequest
                    {
                        ContainerName = containerName,
                        BlobName = blobName,
                        RangeBytesStart = rangeStart,
                        RangeBytesEnd = rangeEnd
                    });
                }
            }

            log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Total download requests count: {requestsQueue.Count}");
        }

        /// <summary>
        /// Every event reuses the inherited progress object, filled field by field and raised
        /// through OnProgressAsync; IsError is always false from here.
        /// </summary>
        private async Task ReportProgressAsync(double percent, int partNumber, long rangeStart, long rangeSize, bool isCancelled, CancellationToken cancellationToken)
        {
            progress.PartSize = partSize;
            progress.PartNumber = partNumber;
            progress.RangeBytesStart = rangeStart;
            progress.RangeSize = rangeSize;
            progress.ProgressPercent = percent;
            progress.Path = filePath;
            progress.IsCancelled = isCancelled;
            progress.IsError = false;
            progress.JobMetaInfo = jobMetaInfo;
            await OnProgressAsync(progress, cancellationToken);
        }
    }
}
