/*
 * Downloads one file from a BackBlaze bucket into a local path as ranged parts fetched in
 * parallel, resuming from the part numbers already on disk. CreateRequestsAsync, retried by
 * InitializeRequestsAsync, looks the file up, prepares the local file at the remote size and
 * queues one request per missing part. ExecuteRequestAsync fetches a range, and
 * HandleResponseAsync writes it at its offset and reports progress. CompleteRequestsAsync reports
 * 100 percent. Failures go through HandleExceptionAndThrowAsync, which rethrows those IsRetryable
 * rejects and otherwise lengthens the timeout, waits and requeues the range, counting retries in a
 * field shared by all parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.BackBlaze.Client;
using CloudInteractionManager.BackBlaze.Exceptions;
using CloudInteractionManager.BackBlaze.Interfaces;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.BackBlaze;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Downloads the bucket's file named like the local path's file name into that local path, in
    /// ranged parts of partSize bytes fetched in parallel. Parts whose numbers are in
    /// downloadedParts are skipped, so an interrupted download continues where it stopped.
    /// </summary>
    public class BackBlazeDownloadPartRequestProcessor : PartsRequestProcessor<BackBlazeDownloadFileRequest, BackBlazeDownloadFileResponse, BackBlazeDownloadProgress>
    {
        private readonly BackBlazeAuthModel credentials;
        private readonly string filePath;
        private readonly string fileName;
        private readonly long partSize;
        private readonly int maxSimultaneousNetConnections;
        private readonly bool retryWhenCapLimitationExceeded;
        /// <summary>
        /// One-based part numbers already on disk; these parts are not requested again but still
        /// count toward progress.
        /// </summary>
        private readonly List<int> downloadedParts;
        private readonly string jobMetaInfo;
        private readonly int throttlingRetryTimeoutSec;
        private readonly PartRequestProcessorManager partRequestProcessorManager;
        /// <summary>
        /// Set only in CreateRequestsAsync, so the percentages and last part number computed later
        /// depend on initialization having run.
        /// </summary>
        private long fileSize;
        /// <summary>
        /// Shared by all parallel parts and reset to zero whenever any part completes, so the limit
        /// counts failures since the latest completed part.
        /// </summary>
        private int retryCount;

        public BackBlazeDownloadPartRequestProcessor(IConfiguration configuration, BackBlazeAuthModel credentials, ILog log, string filePath,
            long partSize, int maxSimultaneousNetConnections, bool retryWhenCapLimitationExceeded, List<int> downloadedParts,
            string jobMetaInfo, int throttlingRetryTimeoutSec) : base(configuration, credentials, log)
        {
            this.credentials = credentials;
            this.filePath = filePath;
            // Only the file name of the local path is used as the key looked up in the bucket.
            this.fileName = FileHelper.GetFileName(filePath);
            this.partSize = partSize;
            this.maxSimultaneousNetConnections = maxSimultaneousNetConnections;
            this.retryWhenCapLimitationExceeded = retryWhenCapLimitationExceeded;
            // Null is treated as a fresh download with no part on disk.
            this.downloadedParts = downloadedParts ?? new List<int>();
            this.jobMetaInfo = jobMetaInfo;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            // Here this manager is used only to log errors while the requests are being created.
            partRequestProcessorManager = new PartRequestProcessorManager(log);
        }

        protected override int MaxSimultaneousNetConnections => maxSimultaneousNetConnections;

        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {
            // Kept apart from retryCount so failures during initialization do not use up the
            // budget of the part downloads.
            var initializeRetryCount = 0;
            while (true)
            {
                try
                {
                    await CreateRequestsAsync(cancellationToken);
                    return;
                }
                catch (Exception e)
                {
                    // On cancellation or a non-retryable error the original exception is rethrown
                    // unchanged.
                    if (cancellationToken.IsCancellationRequested || !IsRetryable(e))
                    {
                        throw;
                    }

                    partRequestProcessorManager.LogError(e, $"{nameof(BackBlazeDownloadPartRequestProcessor)}::Initialize requests. Job id: {jobMetaInfo}. File path: {filePath}");
                    // With a limit of 3, the first two failures each wait and retry and the third
                    // throws.
                    if (++initializeRetryCount >= retryCountMaxValue)
                    {
                        throw new RetryCountExceededException($"Retry count exceeded {retryCountMaxValue}. Error message: {e.GetInnerMostExceptionOrSelf().Message}");
                    }

                    // This wait honours the token, so cancelling it ends the loop with a
                    // cancellation exception.
                    await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec), cancellationToken);
                }
            }
        }

        protected override async Task<BackBlazeDownloadFileResponse> ExecuteRequestAsync(BackBlazeDownloadFileRequest request, CancellationToken cancellationToken)
        {
            // A new client is built for each request with currentTimeout, which grows after every
            // retryable failure, so a requeued range gets a longer timeout.
            IBackBlazeClient client = new BackBlazeOperationsClient(log, credentials, currentTimeout);
            return await client.DownloadFileByName(filePath, request.RangeBytesStart, request.RangeBytesEnd, cancellationToken);
        }

        protected override async Task HandleResponseAsync(BackBlazeDownloadFileResponse response, BackBlazeDownloadFileRequest parentRequest, CancellationToken cancellationToken)
        {
            // The response is disposed even when the copy fails.
            using (response)
            {
                // A local file removed during the download raises FileNotFoundException, which
                // IsRetryable rejects, so the whole download ends.
                if (!FileHelper.FileExists(filePath))
                {
                    throw new FileNotFoundException($"File '{filePath}' not found. Download will be cancelled.");
                }

                try
                {
                    await CopyStreamToFile(response.ResponseStream, currentTimeout, filePath, parentRequest.RangeBytesStart, parentRequest.RangeBytesEnd, cancellationToken);
                }
                catch (Exception e)
                {
                    // Only the message is kept, so this wrapper is its own innermost exception and
                    // IsRetryable treats any failed copy as retryable.
                    throw new CopyDataFromBackBlazeStreamException(e.Message);
                }
            }

            var rangeSize = FileHelper.GetRangeSize(parentRequest.RangeBytesStart, parentRequest.RangeBytesEnd);
            // A completed part resets the shared retry budget.
            retryCount = 0;
            processedPartsCount++;
            transferredSize += rangeSize;
            // For example, 250 of 1000 bytes gives 25; the percent is rounded to two decimals.
            totalProgress = Math.Round(transferredSize / (double)fileSize * 100, 2);
            // The part number reported is derived from the range's first byte and the part size.
            await ReportProgressAsync(totalProgress, FileHelper.GetPartNumber(parentRequest.RangeBytesStart, partSize), parentRequest.RangeBytesStart, rangeSize, false, cancellationToken);
        }

        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The final report gives the number of the last part with an empty range.
            await ReportProgressAsync(100, FileHelper.GetPartNumber(fileSize, partSize), 0, 0, false, cancellationToken);
        }

        protected override Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            // Each retryable failure lengthens the timeout used for the next client, and the
            // answer is always Retry.
            currentTimeout = IncreaseTimeSpan(currentTimeout);
            return Task.FromResult(ExceptionHandlerAction.Retry);
        }

        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, BackBlazeDownloadFileRequest request, CancellationToken token)
        {
            var innerMost = e.GetInnerMostExceptionOrSelf();
            log.LogInfo($"{nameof(BackBlazeDownloadPartRequestProcessor)}::HandleExceptionAsync. Job id: {jobMetaInfo}. File path: {filePath}. Range: {request?.RangeBytesStart}-{request?.RangeBytesEnd}. Error: {innerMost.Message}. Type: {innerMost.GetType().Name}");

            // Queued requests are dropped so no further parts start; the cancelled report uses
            // CancellationToken.None so the report itself still goes out, and None makes the
            // caller neither rethrow nor requeue.
            if (token.IsCancellationRequested)
            {
                ClearRequestQueue();
                await ReportProgressAsync(totalProgress, FileHelper.GetPartNumber(fileSize, partSize), 0, 0, true, CancellationToken.None);
                return ExceptionHandlerAction.None;
            }

            if (!IsRetryable(e))
            {
                return ExceptionHandlerAction.Rethrow;
            }

            return await ValidateCredentialsForExceptionHandling();
        }

        protected override async Task HandleExceptionAndThrowAsync(Exception e, BackBlazeDownloadFileRequest request, CancellationToken token)
        {
            var action = await HandleExceptionAsync(e, request, token);
            if (action == ExceptionHandlerAction.Rethrow)
            {
                throw e;
            }

            // Without a request there is no range to requeue, so nothing is retried.
            if (action == ExceptionHandlerAction.Retry && request != null)
            {
                // With a limit of 3, the third failure since the latest completed part throws.
                if (++retryCount >= retryCountMaxValue)
                {
                    var message = $"Job id: {jobMetaInfo}. File path: {filePath}. Retry count exceeded {retryCountMaxValue}. Error message: {e.GetInnerMostExceptionOrSelf().Message}";
                    log.LogError(message);
                    throw new RetryCountExceededException(message);
                }

                log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                // This wait does not take the token, so it runs in full after cancellation.
                await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                // The queue is shared with the parallel workers, so requeuing happens under the
                // lock.
                lock (locker)
                {
                    requestsQueue.Enqueue(request);
                }
            }
        }

        /// <summary>
        /// Looks the file up by its exact name, prepares the local file at its size and queues one
        /// ranged request per part still missing.
        /// </summary>
        private async Task CreateRequestsAsync(CancellationToken cancellationToken)
        {
            IBackBlazeClient client = new BackBlazeOperationsClient(log, credentials, currentTimeout);
            await client.Initialize();

            // The listing can return another name, so the exact file name is checked next.
            var listing = await client.GetListOfFilesInBucket(credentials.BucketName, fileName, null, 1, cancellationToken);
            var file = listing.Files.FirstOrDefault(f => f.FileName == fileName);
            if (file == null)
            {
                throw new BackBlazeBucketKeyNotFoundException($"Key '{fileName}' was not found in bucket '{credentials.BucketName}'");
            }

            fileSize = file.Size;

            // A fresh download replaces a local file of another size; a continued one writes into
            // the file it left, which CreateStubFile checks has the right size.
            if (!downloadedParts.Any() && FileHelper.FileExists(filePath) && FileHelper.GetFileSize(filePath) != fileSize)
            {
                // The outcome of the delete is ignored.
                FileHelper.SafeDelete(filePath, out _);
            }

            await CreateStubFile(filePath, fileSize);

            // For example, 2500 bytes with parts of 1000 give three parts, and the loop below cuts
            // them as 0-999, 1000-1999 and 2000-2499.
            var partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);
            log.LogInfo($"{nameof(BackBlazeDownloadPartRequestProcessor)}:: Job id: {jobMetaInfo}. File path: {filePath}. Size: {fileSize}. Part size: {partSize}. Parts: {partsCount}. Already downloaded: {downloadedParts.Count}");

            // Requests left in the queue by an earlier failed attempt are removed so no range is
            // queued twice.
            requestsQueue.Clear();
            for (var partNumber = 1; partNumber <= partsCount; partNumber++)
            {
                var start = (partNumber - 1) * partSize;
                // The end byte is inclusive and the last part is cut short at the file size.
                var end = Math.Min(fileSize, start + partSize) - 1;
                if (downloadedParts.Contains(partNumber))
                {
                    // A part already on disk adds its size to transferredSize, so the first
                    // reported percentage starts above zero.
                    transferredSize += end - start + 1;
                    processedPartsCount++;
                    continue;
                }

                requestsQueue.Enqueue(new BackBlazeDownloadFileRequest
                {
                    BucketName = credentials.BucketName,
                    FileName = fileName,
                    RangeBytesStart = start,
                    RangeBytesEnd = end
                });
            }
        }

        private async Task ReportProgressAsync(double percent, int partNumber, long rangeStart, long rangeSize, bool isCancelled, CancellationToken cancellationToken)
        {
            // The same progress object is filled in again for each report, and the part size is
            // included so a resumed download can cut the same parts.
            progress.PartSize = partSize;
            progress.PartNumber = partNumber;
            progress.RangeBytesStart = rangeStart;
            progress.RangeSize = rangeSize;
            progress.ProgressPercent = percent;
            progress.Path = filePath;
            progress.IsCancelled = isCancelled;
            progress.JobMetaInfo = jobMetaInfo;
            await OnProgressAsync(progress, cancellationToken);
        }

        /// <summary>
        /// A missing bucket or file, refused credentials, a missing local file or a file that
        /// cannot be created, and a cap (unless retrying on caps is allowed) end the download;
        /// anything else (timeouts, lost connections, a broken copy, busy service) is tried again.
        /// </summary>
        private bool IsRetryable(Exception e)
        {
            var innerMost = e.GetInnerMostExceptionOrSelf();
            // A cap is retried only when the constructor allowed retrying on caps.
            if (innerMost is BackBlazeCapExceedException)
            {
                return retryWhenCapLimitationExceeded;
            }

            return !(innerMost is BackBlazeBucketNotFoundException ||
                innerMost is BackBlazeBucketKeyNotFoundException ||
                innerMost is BackBlazeUnauthorizedException ||
                innerMost is BackBlazeMissingPhoneNumberException ||
                innerMost is BackBlazeNotFoundException ||
                innerMost is BackBlazeBadJsonException ||
                innerMost is FileNotFoundException ||
                innerMost is FileCreationException ||
                innerMost is ArgumentException ||
                innerMost is RetryCountExceededException);
        }
    }
}
