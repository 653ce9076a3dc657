/*
 * Runs one file upload through the base part processor. InitializeRequestsAsync retries
 * CreateRequestsAsync, which sets the part size and part count and decides between a single
 * request and a large file. For a large file it also obtains or keeps the large-file id and queues
 * a request for each part still missing. ExecuteRequestAsync sends a queued request, and
 * HandleResponseAsync records the part's SHA-1 and reports progress. CompleteRequestsAsync then
 * finishes the large file and reports 100. Failed requests go through
 * HandleExceptionAndThrowAsync, which either ends the upload or puts the request back in the
 * queue. singleRequestUpload, fileId and partsCount are set in CreateRequestsAsync, so it must run
 * before any request is executed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackBlazeReplicatorLogic;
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
    /// Uploads one file to a bucket. A file of fewer than two parts goes up in one b2_upload_file
    /// call; a larger one as a large file: started (or, with an UploadId, continued after the
    /// parts B2 already holds), its parts sent in parallel with their SHA-1, then finished with the
    /// SHA-1 list in part order.
    /// </summary>
    public class BackBlazeUploadPartRequestProcessor : PartsRequestProcessor<BackBlazeB2UploadPartRequest, BackBlazeB2UploadPartResponse, BackBlazeUploadProgress>
    {
        private readonly BackBlazeAuthModel credentials;
        private readonly string bucketName;
        private readonly string filePath;
        private readonly string jobMetaInfo;
        private readonly long fileSize;
        private readonly int maxSimultaneousNetConnections;
        private readonly int maxRetryCount;
        private readonly bool retryWhenCapLimitationExceeded;
        private readonly int throttlingRetryTimeoutSec;
        private readonly PartRequestProcessorManager partRequestProcessorManager;
        /// <summary>
        /// SHA-1 of each part, keyed by part number. Both uploaded responses and parts B2 already
        /// holds write here. CompleteRequestsAsync reads it by number, so the order in which
        /// responses arrive does not matter.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> partSha1s = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Holds the caller's size until CreateRequestsAsync recomputes it for a new upload; a
        /// resumed upload keeps it unchanged.
        /// </summary>
        private long partSize;
        private int partsCount;
        private bool singleRequestUpload;
        /// <summary>
        /// Empty means a new upload; CreateRequestsAsync then fills it from StartlargeFileUpload.
        /// </summary>
        private string fileId;
        /// <summary>
        /// Counts consecutive part failures across all parts; any successful response resets it to
        /// zero.
        /// </summary>
        private int retryCount;

        public BackBlazeUploadPartRequestProcessor(IConfiguration configuration, BackBlazeAuthModel credentials, ILog log, string bucketName,
            long fileSize, long partSize, int maxSimultaneousNetConnections, int maxRetryCount, bool retryWhenCapLimitationExceeded,
            int throttlingRetryTimeoutSec, BackBlazeUploadAdditionalParameters uploadParameters) : base(configuration, credentials, log)
        {
            this.credentials = credentials;
            this.bucketName = bucketName;
            this.fileSize = fileSize;
            this.partSize = partSize;
            this.maxSimultaneousNetConnections = maxSimultaneousNetConnections;
            this.maxRetryCount = maxRetryCount;
            this.retryWhenCapLimitationExceeded = retryWhenCapLimitationExceeded;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            this.filePath = uploadParameters.FilePath;
            this.jobMetaInfo = uploadParameters.JobMetaInfo;
            // A given id continues that unfinished large file; the part size must then be the one
            // it was started with, which the caller passes in.
            this.fileId = uploadParameters.UploadId;
            partRequestProcessorManager = new PartRequestProcessorManager(log);
        }

        protected override int MaxSimultaneousNetConnections => maxSimultaneousNetConnections;

        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {
            // Counts failed attempts of the whole request setup, separately from the per-part
            // retryCount.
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
                    // A cancellation or a non-retryable error rethrows the original exception
                    // without logging it here or waiting.
                    if (cancellationToken.IsCancellationRequested || !IsRetryable(e))
                    {
                        throw;
                    }

                    partRequestProcessorManager.LogError(e, $"{nameof(BackBlazeUploadPartRequestProcessor)}::Initialize requests. Job id: {jobMetaInfo}. File path: {filePath}");
                    // With maxRetryCount 3, the first two failures each wait and try again, and
                    // the third throws. That makes three attempts in all; a value of 1 or less
                    // ends on the first failure.
                    if (++initializeRetryCount >= maxRetryCount)
                    {
                        throw new RetryCountExceededException($"Retry count exceeded {maxRetryCount}. Error message: {e.GetInnerMostExceptionOrSelf().Message}");
                    }

                    // The delay observes the token, so a cancellation during the wait ends the
                    // loop with a TaskCanceledException.
                    await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec), cancellationToken);
                }
            }
        }

        protected override async Task<BackBlazeB2UploadPartResponse> ExecuteRequestAsync(BackBlazeB2UploadPartRequest request, CancellationToken cancellationToken)
        {
            // A new client is created for every request, so a timeout raised after an earlier
            // failure applies to this attempt.
            IBackBlazeClient client = await CreateClientAsync();

            if (singleRequestUpload)
            {
                // The whole file goes in one call; the request's byte range is not used.
                var uploaded = await client.UploadFile(filePath, cancellationToken);
                // ContentSha1 stays unset here; single-request uploads skip the finish step that
                // reads the SHA-1 list.
                return new BackBlazeB2UploadPartResponse { FileId = uploaded.FileId, PartNumber = request.PartNumber, ContentLength = request.PartSize };
            }

            // Each part gets its own upload address, as B2 allows one upload at a time per address.
            var uploadPartUrl = await client.GetUploadPartUrl(filePath, request.FileId, cancellationToken);
            return await client.UploadPart(uploadPartUrl, filePath, request, jobMetaInfo, cancellationToken);
        }

        protected override async Task HandleResponseAsync(BackBlazeB2UploadPartResponse response, BackBlazeB2UploadPartRequest parentRequest, CancellationToken cancellationToken)
        {
            // The indexer overwrites, so a part sent again after a retry replaces its earlier
            // entry instead of adding a second one.
            partSha1s[parentRequest.PartNumber] = response.ContentSha1;
            retryCount = 0;
            // transferredSize already includes the parts kept in CreateRequestsAsync, so a resumed
            // upload's percentage starts from the part of the file B2 already holds.
            processedPartsCount++;
            transferredSize += parentRequest.PartSize;

            // 100 is kept for the end of CompleteRequestsAsync, after the large file is finished.
            totalProgress = fileSize == 0 ? 100 : PartRequestProcessorHelper.RoundDigitsForProgress(transferredSize, fileSize);
            // For a large file, even the last part's response reports at most 99.99, for example
            // when the computed value is 100.
            await ReportProgressAsync(singleRequestUpload ? totalProgress : Math.Min(totalProgress, 99.99), parentRequest.PartNumber, false, cancellationToken);
        }

        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {
            // A cancelled upload has already reported itself as cancelled; its large file stays
            // unfinished so that it can be continued.
            cancellationToken.ThrowIfCancellationRequested();

            if (!singleRequestUpload)
            {
                // Builds the SHA-1 list for parts 1..partsCount in order. With three parts and
                // only 1 and 3 recorded, it becomes [sha1, null, sha3], and the check below
                // throws.
                var sha1s = Enumerable.Range(1, partsCount).Select(n => partSha1s.TryGetValue(n, out var sha1) ? sha1 : null).ToList();
                if (sha1s.Any(s => s == null))
                {
                    throw new InvalidOperationException($"Job id: {jobMetaInfo}. File path: {filePath}. Not every part of large file {fileId} was uploaded");
                }

                var finishRetryCount = 0;
                while (true)
                {
                    try
                    {
                        var client = await CreateClientAsync();
                        await client.FinishlargeFileUploading(sha1s, fileId, cancellationToken);
                        break;
                    }
                    catch (Exception e)
                    {
                        // Short-circuit order means the count only rises for a retryable error
                        // without cancellation. With maxRetryCount 3 the finish is attempted three
                        // times.
                        if (cancellationToken.IsCancellationRequested || !IsRetryable(e) || ++finishRetryCount >= maxRetryCount)
                        {
                            throw;
                        }

                        await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec), cancellationToken);
                    }
                }
            }

            // Reached for both upload kinds; partsCount is reported as the part number of the
            // final progress event.
            await ReportProgressAsync(100, partsCount, false, cancellationToken);
        }

        protected override Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            // A timed-out part is sent again with a longer timeout; a key or bucket that is no
            // longer valid shows in the next reply and is rethrown from there.
            currentTimeout = IncreaseTimeSpan(currentTimeout);
            return Task.FromResult(ExceptionHandlerAction.Retry);
        }

        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, BackBlazeB2UploadPartRequest request, CancellationToken token)
        {
            var innerMost = e.GetInnerMostExceptionOrSelf();
            log.LogInfo($"{nameof(BackBlazeUploadPartRequestProcessor)}::HandleExceptionAsync. Job id: {jobMetaInfo}. File path: {filePath}. Part: {request?.PartNumber}. Error: {innerMost.Message}. Type: {innerMost.GetType().Name}");

            // On cancellation the remaining queue is dropped and one cancelled event is sent with
            // the last percentage. That report uses CancellationToken.None so it is not itself
            // cancelled. Returning None makes HandleExceptionAndThrowAsync neither rethrow nor
            // requeue.
            if (token.IsCancellationRequested)
            {
                ClearRequestQueue();
                await ReportProgressAsync(totalProgress, request?.PartNumber ?? 0, true, CancellationToken.None);
                return ExceptionHandlerAction.None;
            }

            if (!IsRetryable(e))
            {
                return ExceptionHandlerAction.Rethrow;
            }

            // Every retryable error, not only a timeout, raises the timeout before the retry.
            return await ValidateCredentialsForExceptionHandling();
        }

        protected override async Task HandleExceptionAndThrowAsync(Exception e, BackBlazeB2UploadPartRequest request, CancellationToken token)
        {
            var action = await HandleExceptionAsync(e, request, token);
            if (action == ExceptionHandlerAction.Rethrow)
            {
                throw e;
            }

            // A Retry without a request has nothing to requeue, so the exception ends here without
            // being thrown.
            if (action == ExceptionHandlerAction.Retry && request != null)
            {
                // The counter is shared by all parts. With maxRetryCount 5, five failures in a row
                // on any parts, with no successful response between them, end the upload.
                if (++retryCount >= maxRetryCount)
                {
                    var message = $"Job id: {jobMetaInfo}. File path: {filePath}. Retry count exceeded {maxRetryCount}. Error message: {e.GetInnerMostExceptionOrSelf().Message}";
                    log.LogError(message);
                    throw new RetryCountExceededException(message);
                }

                log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                // This wait does not take the token, so a cancellation during it is only seen when
                // the request runs again.
                await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                // The request goes back under the same locker that guards requestsQueue for the
                // other running tasks.
                lock (locker)
                {
                    requestsQueue.Enqueue(request);
                }
            }
        }

        /// <summary>
        /// Sizes the parts, starts or looks up the large file and queues one request per part that
        /// B2 does not hold yet.
        /// </summary>
        private async Task CreateRequestsAsync(CancellationToken cancellationToken)
        {
            var client = await CreateClientAsync();
            // The result of this second Initialize call supplies AbsoluteMinimumPartSize for the
            // check below.
            var authorization = await client.Initialize();
            var fileName = FileHelper.GetFileName(filePath);
            var resume = !string.IsNullOrEmpty(fileId);

            if (!resume)
            {
                // Only a new upload recomputes the part size from the file size and the B2 limits.
                // A resumed one must keep the size its existing parts were cut with.
                partSize = partRequestProcessorManager.CalculateDesiredPartSize(fileSize, partSize, BackBlazeConstants.MaxPartsperUploadAllowed,
                    BackBlazeConstants.MaxPartSize, BackBlazeConstants.BackBlazeMaxObjectSizeAllowed);
            }

            partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);
            // B2 wants at least two parts in a large file, so a smaller file goes up in one request.
            singleRequestUpload = !resume && partsCount < 2;

            if (singleRequestUpload)
            {
                partsCount = 1;
                // The queue is cleared first so that a setup repeated by InitializeRequestsAsync
                // does not queue the same parts twice.
                requestsQueue.Clear();
                requestsQueue.Enqueue(new BackBlazeB2UploadPartRequest { BucketName = bucketName, FileName = fileName, FilePath = filePath, PartNumber = 1, PartSize = fileSize, RangeBytesStart = 0, RangeBytesEnd = fileSize - 1 });
                return;
            }

            // Every part but the last must be at least the account's minimum part size.
            if (partSize < authorization.AbsoluteMinimumPartSize)
            {
                throw new BackBlazeInvalidPartSizeException($"Part size {partSize} is less than the minimum part size {authorization.AbsoluteMinimumPartSize}");
            }

            var uploadedParts = new Dictionary<int, BackBlazeB2UploadPartResponse>();
            if (resume)
            {
                // Pages through the held parts, MaxGetPartsCount at a time, until B2 returns no
                // NextPartNumber.
                int? nextPartNumber = 1;
                while (nextPartNumber.HasValue)
                {
                    var page = await client.GetUploadedFileParts(fileId, BackBlazeConstants.MaxGetPartsCount, nextPartNumber.Value, cancellationToken);
                    // A part number seen again on a later page overwrites its earlier entry.
                    page.Parts.ForEach(p => uploadedParts[p.PartNumber] = p);
                    nextPartNumber = page.NextPartNumber;
                }
            }
            else
            {
                fileId = (await client.StartlargeFileUpload(filePath, bucketName, cancellationToken)).FileId;
            }

            log.LogInfo($"{nameof(BackBlazeUploadPartRequestProcessor)}:: Job id: {jobMetaInfo}. File path: {filePath}. Large file id: {fileId}. Part size: {partSize}. Parts: {partsCount}. Already uploaded: {uploadedParts.Count}");

            // Cleared for the same reason as in the single-request branch: the setup may run more
            // than once.
            requestsQueue.Clear();
            for (var partNumber = 1; partNumber <= partsCount; partNumber++)
            {
                // With fileSize 250 and partSize 100, the parts are 0–99, 100–199 and 200–249. The
                // last one is 50 bytes long.
                var start = (partNumber - 1) * partSize;
                var end = Math.Min(fileSize, start + partSize) - 1;
                var request = new BackBlazeB2UploadPartRequest
                {
                    BucketName = bucketName,
                    FileName = fileName,
                    FileId = fileId,
                    FilePath = filePath,
                    PartNumber = partNumber,
                    PartSize = end - start + 1,
                    RangeBytesStart = start,
                    RangeBytesEnd = end
                };

                // A part held with the expected length is kept; any other is sent again, which
                // replaces it.
                if (uploadedParts.TryGetValue(partNumber, out var uploaded) && uploaded.ContentLength == request.PartSize)
                {
                    // A kept part adds its stored SHA-1 for the finish step and counts toward
                    // progress as if it had just been uploaded.
                    partSha1s[partNumber] = uploaded.ContentSha1;
                    transferredSize += request.PartSize;
                    processedPartsCount++;
                }
                else
                {
                    requestsQueue.Enqueue(request);
                }
            }
        }

        private async Task ReportProgressAsync(double percent, int partNumber, bool isCancelled, CancellationToken cancellationToken)
        {
            // The id is reported only for a large file, because only that can be continued.
            progress.FileId = singleRequestUpload ? null : fileId;
            progress.PartNumber = partNumber;
            // This is the part size in use, not the length of the part just reported.
            progress.ContentLength = partSize;
            progress.Progress = percent;
            progress.Path = filePath;
            progress.Bucket = bucketName;
            progress.IsCancelled = isCancelled;
            progress.JobMetaInfo = jobMetaInfo;
            await OnProgressAsync(progress, cancellationToken);
        }

        private async Task<IBackBlazeClient> CreateClientAsync()
        {
            // A new client is created on each call with the current timeout and is initialized
            // before use.
            IBackBlazeClient client = new BackBlazeOperationsClient(log, credentials, currentTimeout);
            await client.Initialize();
            return client;
        }

        /// <summary>
        /// Missing bucket or key, refused credentials, bad requests, a missing local file and a
        /// cap (unless retrying on caps is allowed) end the upload; anything else (timeouts, lost
        /// connections, busy service) is tried again.
        /// </summary>
        private bool IsRetryable(Exception e)
        {
            // The root exception decides, so a B2 error wrapped by other exceptions is classed by
            // what it is.
            var innerMost = e.GetInnerMostExceptionOrSelf();
            if (innerMost is BackBlazeCapExceedException)
            {
                // Cap errors are checked first, because retrying them depends on the caller's
                // setting.
                return retryWhenCapLimitationExceeded;
            }

            // RetryCountExceededException is listed so that a retry loop that has already given up
            // is not retried by an outer handler.
            return !(innerMost is BackBlazeBucketNotFoundException ||
                innerMost is BackBlazeBucketKeyNotFoundException ||
                innerMost is BackBlazeUnauthorizedException ||
                innerMost is BackBlazeMissingPhoneNumberException ||
                innerMost is BackBlazeNotFoundException ||
                innerMost is BackBlazeBadJsonException ||
                innerMost is BackBlazeInvalidPartSizeException ||
                innerMost is FileNotFoundException ||
                innerMost is ArgumentException ||
                innerMost is RetryCountExceededException);
        }
    }
}
