/*
 * Uploads one local file to an Azure block blob and reports progress through the shared progress
 * object. Once the constructor fixes the part size, InitializeRequestsAsync either sends the whole
 * file in one SDK upload, feeding Report, or builds numbered block requests, replaying already
 * uploaded parts as responses. Queued requests are sent by ExecuteRequestAsync and recorded by
 * HandleResponseAsync, while HandleExceptionAsync classifies failures for requeueing after a
 * delay. CompleteRequestsAsync then commits the block list in part order. partsCount, responses,
 * transferredSize, currentTimeout, stopwatches and the queue are shared across these steps, with
 * locker guarding the queue and stopwatches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.AzureInteraction.Exceptions;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using Microsoft.Extensions.Configuration;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using CloudInteractionManager.AzureInteraction;

namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// Also acts as the IProgress&lt;long&gt; handler for the single-shot SDK upload, receiving
    /// cumulative byte counts in Report.
    /// </summary>
    public class AzureUploadPartRequestProcessor: PartsRequestProcessor<AzureUploadPartRequest, AzureUploadPartResponse, AzureUploadProgress>,
        IProgress<long>
    {
        private readonly string filePath;
        private readonly string blobName;
        /// <summary>
        /// Read once at construction and used as the denominator of every progress percentage.
        /// </summary>
        private readonly long fileSize;

        /// <summary>
        /// Size of every block except possibly the last; fixed in the constructor and reused when a
        /// run resumes.
        /// </summary>
        private readonly long partSize;
        private readonly long minimumPartSize;
        private readonly string jobMetaInfo;
        private readonly string containerName;
        /// <summary>
        /// Resume state: UploadedParts maps a stored block id (key) to its part number (value); the
        /// constructor also reads FilePath, JobMetaInfo and PartSize from it, so it cannot be null
        /// here.
        /// </summary>
        private readonly AzureUploadedPartsInfo uploadedPartsInfo;
        private readonly PartRequestProcessorManager partRequestProcessorManager;
        private readonly int maxUploadSimultaneousNetConnections;
        /// <summary>
        /// Seconds to pause before any retry, both in the setup loops and before a failed part is
        /// requeued.
        /// </summary>
        private readonly int throttlingRetryTimeoutSec;

        /// <summary>
        /// Number of blocks expected; set to 0 after a single-shot upload, which tells
        /// CompleteRequestsAsync there is no block list to commit.
        /// </summary>
        private int partsCount;
        /// <summary>
        /// Moment the single-shot upload began; Report divides bytes so far by the time since then
        /// to log speed.
        /// </summary>
        private DateTime start;

        public AzureUploadPartRequestProcessor(IConfiguration configuration, ILog log,
            AuthModelBase authModel,
            string containerName, long minimumPartSize,
            int maxUploadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            AzureUploadedPartsInfo uploadedPartsInfo) : base(configuration, authModel, log)
        {
            this.partRequestProcessorManager = new PartRequestProcessorManager(log);

            this.authModel = authModel;
            this.filePath = uploadedPartsInfo.FilePath;
            this.fileSize = FileHelper.GetFileSize(filePath);
            this.jobMetaInfo = uploadedPartsInfo.JobMetaInfo;
            this.containerName = containerName;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            this.uploadedPartsInfo = uploadedPartsInfo;
            this.minimumPartSize = minimumPartSize;
            this.blobName = FileHelper.GetFileName(filePath);

            // The stored part size is reused only when some parts were already uploaded and the
            // size is known; otherwise a fresh size is computed from the file size and minimum
            // within the fixed bounds passed here. Reusing it keeps block numbers and byte ranges
            // of a resumed run aligned with blocks already on the server.
            if (!this.uploadedPartsInfo.UploadedParts.Any() || uploadedPartsInfo.PartSize == 0)
            {
                this.partSize = partRequestProcessorManager.CalculateDesiredPartSize(fileSize, minimumPartSize, 50000L, 100000000L,
                    5497558138880L);
                log.LogWarning(
                    $"Job id: {jobMetaInfo}, file path: {filePath} - Calculated desired part size: {partSize}, desired network connections: {maxUploadSimultaneousNetConnections}");
            }
            else
            {
                this.partSize = uploadedPartsInfo.PartSize;
            }
        }

        /// <summary>
        /// Exposes the configured connection limit to the base class.
        /// </summary>
        protected override int MaxSimultaneousNetConnections => maxUploadSimultaneousNetConnections;

        protected override async Task<AzureUploadPartResponse> ExecuteRequestAsync(AzureUploadPartRequest request, CancellationToken cancellationToken)
        {
            try
            {
                // The stopwatch dictionary is shared with HandleResponseAsync, so writes go under
                // locker; assignment rather than Add lets a retried request replace its earlier
                // entry.
                lock (locker)
                {
                    stopwatches[request] = new System.Diagnostics.Stopwatch();
                    stopwatches[request].Start();
                }

                log.LogInfo($"{nameof(ExecuteRequestAsync)} :: Job id: {jobMetaInfo}. File path: {request.FilePath}. Part number: {request.PartNumber}");

                // currentTimeout is adapted by HandleResponseAsync and raised by the exception
                // handlers, so each attempt uses the latest value.
                var blob =
                    AzureStorageHelper.GetBlockBlobReference((AzureAuthModel)this.authModel, blobName, currentTimeout);

                // Obtains the part's data stream and MD5 hash; both are handed to PutBlockAsync,
                // and the using block disposes the result once the call ends.
                var fileStreamWithHashResult = GetFileStreamWithHash(request, filePath, cancellationToken);
                using (fileStreamWithHashResult.Result)
                {
                    // Azure requires Base64 block ids of equal length within one blob; the
                    // five-digit zero-padded ids from CreateRequestsAsync, e.g. part 7 as 00007,
                    // keep every id the same length before encoding.
                    var blockId = StringHelper.StringToBase64String(request.BlockId);

                    log.LogInfo($"{nameof(ExecuteRequestAsync)} :: PutBlock method started. Job id: {jobMetaInfo}. File path: {request.FilePath}. Part number: {request.PartNumber}");

                    // Stages the block only; nothing appears in the blob until
                    // CompleteRequestsAsync commits the list.
                    await blob.PutBlockAsync(blockId, fileStreamWithHashResult.Result.Data,
                        fileStreamWithHashResult.Result.MD5Hash, null, null, null,
                        cancellationToken);
                    log.LogInfo($"{nameof(ExecuteRequestAsync)} :: PutBlock method finished. Job id: {jobMetaInfo}. File path: {request.FilePath}. Part number: {request.PartNumber}");


                    // The encoded block id is returned so CompleteRequestsAsync can commit it;
                    // StartPosition and ContentLength come from the request's range.
                    return new AzureUploadPartResponse()
                    {
                        BlobName = request.BlobName,
                        BlockId = blockId,
                        PartNumber = request.PartNumber,
                        ContentLength = request.PartSize,
                        StartPosition = request.RangeBytesStart
                    };
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override async Task HandleResponseAsync(AzureUploadPartResponse response, AzureUploadPartRequest parentRequest, CancellationToken cancellationToken)
        {
            try
            {
                // parentRequest is null for parts replayed from a previous run, which have no
                // timing, so only live uploads adjust the timeout.
                if (parentRequest != null && stopwatches[parentRequest] != null)
                {
                    stopwatches[parentRequest].Stop();
                    var uploadTime = stopwatches[parentRequest].Elapsed;
                    // The next request timeout is computed from this part's measured time together
                    // with the default and maximum allowed per-request spans.
                    currentTimeout = partRequestProcessorManager.CalculateTimeSpan(uploadTime, defaultTimeoutPerRequest, maxAllowedTimeSpanPerRequest
                        .TotalMilliseconds);

                    // Removed so the dictionary only holds parts still in flight.
                    stopwatches.Remove(parentRequest);

                    var speedMbytesPerSeconds = PartRequestProcessorHelper.CalculateSpeedMbytesPerSeconds(parentRequest.PartSize, uploadTime);
                    log.LogInfo($"{nameof(AzureUploadPartRequestProcessor)}:: {nameof(HandleResponseAsync)} :: Current timeout: {currentTimeout}");
                    log.LogInfo($"{nameof(AzureUploadPartRequestProcessor)}:: {nameof(HandleResponseAsync)} :: Job id: {jobMetaInfo}. Blob name: {response.BlobName}. Upload of part {response.PartNumber} takes {uploadTime}. Speed: {speedMbytesPerSeconds} Mb/s");

                }

                responses.Add(response);
                // partLengths is filled in CreateRequestsAsync before the part is enqueued or
                // replayed, so the entry exists here; a shorter last part adds its own length.
                transferredSize += partLengths[response.PartNumber];
                // Scaled to 99 so that 100 is reached only by ReportProgressCompletion or a
                // cancellation; e.g. 250 of 1000 bytes gives 0.25 * 99 = 24.75.
                totalProgress = Math.Round(((double)transferredSize / fileSize) * 99, 2);
                log.LogInfo($"Job id: {jobMetaInfo}. Blob name: {filePath}. Transferred size: {transferredSize}");
                
                progress.BytesRangeStart = response.StartPosition;
                progress.PartNumber = response.PartNumber;
                progress.Progress = totalProgress;
                progress.Path = filePath;
                progress.ContainerName = containerName;
                progress.IsCancelled = false;
                // ContentLength carries the configured part size even for a shorter last part.
                progress.ContentLength = partSize;
                progress.JobMetaInfo = jobMetaInfo;
                progress.BlobName = response.BlobName;
                progress.BlockId = response.BlockId;
                await OnProgressAsync(progress, cancellationToken);                
                
                processedPartsCount++;              
                log.LogInfo($"Job id: {jobMetaInfo}. Blob name: {response.BlobName}.  Processed parts count: {processedPartsCount} / {partsCount}");
            }
            catch(Exception e)
            {
                log.LogInfo("AzureUploadPartRequestProcessor:HandleResponseAsync: " + e.Message);
                // A missing container or blob is rethrown; any other error is only logged and not
                // rethrown.
                if (e is AzureContainerNotFound || e is AzureBlobNotExistException)
                {
                    throw;
                }

                partRequestProcessorManager.LogError(e, "AzureUploadPartRequestProcessor::HandleResponseAsync");
            }

        }

        public void Report(long value)
        {
            var currentBlobName = FileHelper.GetFileName(filePath);            
            log.LogInfo($"Job id: {jobMetaInfo}. Blob name: {filePath}. Transferred size: {value}");

            // BytesRangeStart takes the previous total before it is overwritten, so each event
            // spans from the last reported position.
            progress.BytesRangeStart = transferredSize;
            transferredSize = value;
            totalProgress = Math.Round(((double)transferredSize / fileSize) * 99, 2);
            // PartNumber keeps the old count, which the check below compares against the
            // recomputed one.
            progress.PartNumber = processedPartsCount;
            progress.Progress = totalProgress;
            progress.Path = filePath;
            progress.ContainerName = containerName;
            progress.IsCancelled = false;
            progress.ContentLength = partSize;
            progress.JobMetaInfo = jobMetaInfo;
            progress.BlobName = FileHelper.GetFileName(filePath);
            progress.BlockId = processedPartsCount.ToString();
            double speed = PartRequestProcessorHelper.CalculateSpeedMbytesPerSeconds(value, DateTime.Now - start);
            // Ceiling of bytes over partSize: with partSize 100 and value 250, (250 + 99) / 100 =
            // 3 parts touched.
            processedPartsCount = (int)((value + partSize - 1) / partSize);

            // An event fires only when the byte count crosses into a new part, not on every SDK
            // callback; it is started with Task.Run and not awaited, so Report returns at once.
            if (processedPartsCount > progress.PartNumber)
            {
                log.LogInfo($"Job id: {jobMetaInfo}. Blob name: {currentBlobName}.  Processed parts count: {processedPartsCount} / {partsCount} Speed {speed} Mb/s");
                Task.Run(() => OnProgressAsync(progress, CancellationToken.None));
            }
        }

        /// <summary>
        /// Repeats setup until either the whole file has been uploaded in one call or the block
        /// requests exist.
        /// </summary>
        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {
            var requestCreated = false;
            var retryCount = 0;
            log.LogInfo($"AzureUploadPartRequestProcessor:: Job id: {jobMetaInfo}. File path: {filePath}. Uploading started.");

            do
            {
                try
                {
                    // Both checks run on every attempt, so credential or container problems
                    // surface as the typed exceptions rejected below.
                    PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(this.authModel);

                    var authModelLocal = (AzureAuthModel)authModel;

                    await AzureValidationHelper.ValidatePathWithContainerAndThrow(log, authModelLocal.AccountName, authModelLocal.AccountKey,
                        authModelLocal.ContainerName, filePath, authModelLocal.LoginRegion, cancellationToken);
                    var serviceClient = AzureStorageHelper.CreateServiceClient(authModelLocal);
                    var containerClient = serviceClient.GetBlobContainerClient(containerName);
                    var blob = containerClient.GetBlockBlobClient(FileHelper.GetFileName(filePath));
                    // Initial and maximum transfer size equal partSize so the SDK splits a
                    // single-shot upload into the same sizes; its concurrency is fixed at 20
                    // rather than the configured connection limit.
                    var options = new BlobUploadOptions()
                    {
                        ProgressHandler = this,
                        TransferOptions = new Azure.Storage.StorageTransferOptions()
                        {
                            InitialTransferSize = partSize,
                            MaximumTransferSize = partSize,
                            MaximumConcurrency = 20
                        }
                    };

                    // A value of -2 here selects an explicit tier: Archive when
                    // DaysFromCoolToArchive is also -2, otherwise Cool; any other value leaves the
                    // tier unset.
                    if (authModelLocal.DaysFromHotToCool == -2)
                    {
                        options.AccessTier = authModelLocal.DaysFromCoolToArchive == -2 ? AccessTier.Archive : AccessTier.Cool;
                    }

                    if (options.AccessTier == AccessTier.Cool)
                    {
                        // For Cool, an empty upload first creates the blob with that tier; it
                        // passes no cancellation token.
                        await blob.UploadAsync(new MemoryStream(), options);
                    }

                    start = DateTime.Now;
                    // Files no larger than one part and archive-tier uploads bypass the block
                    // queue and go through one SDK call, whose progress arrives in Report.
                    if (fileSize <= partSize || options.AccessTier == AccessTier.Archive)
                    {
                        // partsCount is set here only for the logging in Report during this
                        // upload.
                        partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);

                        using (var fileStream = File.OpenRead(filePath))
                        {
                            await blob.UploadAsync(fileStream, options, cancellationToken);
                        }

                        requestCreated = true;

                        // Reset to 0 so CompleteRequestsAsync treats the upload as already
                        // committed.
                        partsCount = 0;

                        // continue jumps to the loop condition, which is now false, so the loop
                        // ends.
                        continue;
                    }

                    var parts = new List<AzurePart>();
                    // UploadedParts entries become AzurePart items so CreateRequestsAsync can skip
                    // those part numbers.
                    if (uploadedPartsInfo?.UploadedParts == null || !uploadedPartsInfo.UploadedParts.Any())
                    {
                        log.LogInfo(
                            $"Job id: {jobMetaInfo}. File path: {filePath}. Upload id is not specified. Begin initiation of multiple uploads");
                    }
                    else
                    {
                        parts.AddRange(uploadedPartsInfo.UploadedParts.Select(s => new AzurePart
                        {
                            BlockId = s.Key,
                            PartNumber = s.Value
                        }));
                    }
                    await CreateRequestsAsync(parts, cancellationToken);
                    requestCreated = true;
                }
                catch(Exception e)
                {
                    var innerException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                    log.LogError($"AzureUploadPartRequestProcessor::Initialize request failed. Job id: {jobMetaInfo}. File path: {filePath}. Message: {innerException.Message}");
                    log.LogError($"Retry count: {++retryCount}");

                    // These types are checked on the caught exception itself, not its innermost
                    // cause; they and cancellation end the loop at once, while other errors count
                    // towards retryCountMaxValue.
                    if (e is AzureContainerNotFound || e is AzureBlobNotExistException ||
                        e is AzureInvalidCredentialsException || e is AzureOperationNotPermittedOnAnArchivedBlobException)
                    {
                        partRequestProcessorManager.LogError(e,
                            $"Job id: {jobMetaInfo}. File path: {filePath}. Request initializing ");
                        throw;
                    }

                    if (e is TaskCanceledException)
                    {
                        partRequestProcessorManager.LogError(e,
                            $"Job id: {jobMetaInfo}. File path: {filePath}. Task was cancelled... ");
                        throw;
                    } 

                    if (retryCount >= retryCountMaxValue)
                    {
                        var message = $"Job id: {jobMetaInfo}. File path: {filePath}. Retry count exceeded {retryCountMaxValue}. Error message: {innerException.Message}";
                        log.LogError(message);
                        throw new RetryCountExceededException(message);
                    }

                    // Blocks the calling thread for the throttling pause before the next attempt.
                    Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                }
            }
            while (!requestCreated);
        }

        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {
            // partsCount of 0 marks the single-shot path, which has nothing left to commit, so the
            // loop is skipped.
            var multipleUploadCompleted = partsCount == 0 ? true : false;
            var retryCount = 0;

            log.LogInfo($"{nameof(CompleteRequestsAsync)}:: Job id: {jobMetaInfo}, File path: {filePath}");
            while (!multipleUploadCompleted)
            {
                try
                {
                    PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(this.authModel);

                    var authModelLocal = (AzureAuthModel)authModel;
                
                    await AzureValidationHelper.ValidatePathWithContainerAndThrow(log, authModelLocal.AccountName, authModelLocal.AccountKey,
                        authModelLocal.ContainerName, filePath, authModelLocal.LoginRegion, cancellationToken);
                
                    var blob = AzureStorageHelper.GetBlockBlobReference((AzureAuthModel)this.authModel, blobName, currentTimeout);

                    // The list is committed only when every part has a response; ordering by
                    // PartNumber puts blocks in file order whatever order they finished in. When
                    // the counts differ the loop still ends, without a commit.
                    if (partsCount == responses.Count && partsCount != 0)
                        await blob.PutBlockListAsync(responses.OrderBy(s => s.PartNumber)
                            .Select(s => s.BlockId).ToList());

                    multipleUploadCompleted = true;
                }
                catch (Exception e)
                {
                    // Either throws (fatal type, cancellation or retry limit) or raises the
                    // timeout, sleeps and lets the loop try again; retryCount persists across
                    // iterations via ref.
                    HandleExceptionWithRetry(e, ref retryCount);
                }
            }

            // Runs for both the single-shot and block paths, once the commit loop has exited
            // without throwing.
            await ReportProgressCompletion(cancellationToken);
            log.LogInfo($"{nameof(CompleteRequestsAsync)}:: Job id: {jobMetaInfo}, File path: {filePath}. Completed! ");
        }

        /// <summary>
        /// Retry is chosen, with a longer timeout, when the credentials still validate as Ok or
        /// BucketDoesNotExist; any other result, or a non-Azure auth model, rethrows.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (this.authModel is AzureAuthModel authModelLocal)
            {
                var validationResult = await AzureValidationHelper.ValidateCredentialsAsync(log,
                    authModelLocal.AccountName, authModelLocal.AccountKey,
                    authModelLocal.ContainerName,
                    authModelLocal.LoginRegion);
                log.LogWarning(
                    $"{nameof(AzureUploadPartRequestProcessor)}::TaskCanceledException. Job id: {jobMetaInfo}. File path: {filePath} Checking credentials - {validationResult.AzureCredentialsModelValidationEnum}");

                if (validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.Ok ||
                    validationResult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist)
                {
                    currentTimeout = this.IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }

            return ExceptionHandlerAction.Rethrow;
        }

        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, AzureUploadPartRequest request, CancellationToken cancellationToken)
        {
            log.LogError($"{nameof(AzureUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)} Exception occured. " +
                                $"{string.Format("Job id: {0}.File path: {1}: part {2}.", jobMetaInfo, request.FilePath,
                                    request.PartNumber)}");
            // On a cancel request the remaining queue is cleared through ClearRequestQueue before
            // the exception is classified.
            if (cancellationToken.IsCancellationRequested)
                ClearRequestQueue();

            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e); 
            // Checks both the exception and its innermost cause, since SDK calls may wrap the
            // cancellation.
            if (e is TaskCanceledException || innerMostException is TaskCanceledException) 
            {
                log.LogDebug(
                    $"{nameof(AzureUploadPartRequestProcessor)}::TaskCanceledException occured. " +
                    $"{string.Format("Job id: {0}.File path: {1}: part {2}. Cancellation token: {3} - cancelled", jobMetaInfo, request.FilePath,
                        request.PartNumber, cancellationToken.IsCancellationRequested)}");

                // A requested cancellation is reported as a final event with progress 100 and
                // IsCancelled set, then None is returned so the caller neither rethrows nor
                // requeues.
                if (cancellationToken.IsCancellationRequested)
                {
                    progress.Progress = 100;
                    progress.ContainerName = containerName;
                    progress.BlobName = blobName;
                    progress.Path = filePath;
                    progress.BlockId = request.BlockId;
                    progress.PartNumber = request.PartNumber;
                    progress.BytesRangeStart = request.RangeBytesStart;
                    progress.ContentLength = request.PartSize;
                    progress.IsCancelled = true;
                    progress.JobMetaInfo = jobMetaInfo;

                    await OnProgressAsync(progress, CancellationToken.None);
                    
                    return ExceptionHandlerAction.None;
                }

                // A TaskCanceledException without a cancel request is treated as a timeout: the
                // timeout grows and the part is retried.
                currentTimeout = this.IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            if (e is AggregateException && innerMostException is HttpRequestException)
            {
                log.LogDebug(
                    $"{nameof(AzureUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. Retry.");
                currentTimeout = this.IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // Network-level failures, thrown directly or nested, are retried with a longer
            // timeout.
            if (e is HttpRequestException || e is WebException || 
                innerMostException is HttpRequestException || innerMostException is WebException)
            {
                log.LogDebug(
                    $"{nameof(AzureUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. Retry.");

                currentTimeout = this.IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // Remaining AggregateExceptions are retried only when ErrorsHelper recognises a lost
            // connection; the native code is only logged.
            if (e is AggregateException)
            {
                var error = ErrorsHelper.GetNativeErrorCode(e);
                log.LogInfo($"nativeErrorCode: {error}");

                if (ErrorsHelper.DetectConnectionLostException(e))
                {
                    log.LogDebug(
                        $"{nameof(AzureUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. Retry.");
                    currentTimeout = this.IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }

            // StorageException belongs to the older storage SDK that PutBlockAsync uses; only the
            // OperationTimedOut and ServerBusy error codes are retried.
            if (innerMostException is StorageException storageException)
            {
                log.LogInfo(
                    $"Job id: {jobMetaInfo}. File path: {filePath}. Error type: {innerMostException.GetType().Name}. Message: {innerMostException.Message}." +
                    $"ErrorCode: {storageException.RequestInformation.ExtendedErrorInformation.ErrorCode}");

                if (storageException.RequestInformation.ExtendedErrorInformation.ErrorCode == "OperationTimedOut" 
                    || storageException.RequestInformation.ExtendedErrorInformation.ErrorCode == "ServerBusy")
                {
                    log.LogInfo(
                        $"{nameof(AzureUploadPartRequestProcessor)}::{nameof(HandleExceptionAsync)}. Retry.");

                    currentTimeout = this.IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }

            // Anything not matched above goes back to the caller as Rethrow.
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Turns the classification into action: Rethrow throws the original exception, Retry waits
        /// throttlingRetryTimeoutSec and puts the request back on the queue, None does nothing.
        /// </summary>
        protected override async Task HandleExceptionAndThrowAsync(Exception e, AzureUploadPartRequest request, CancellationToken token)
        {
            var action = await HandleExceptionAsync(e, request, token);
            switch (action)
            {
                case ExceptionHandlerAction.Rethrow:
                    throw e;
                case ExceptionHandlerAction.Retry:
                    if (request != null)
                    {
                        log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                        // The delay is awaited before the request is requeued, so the part cannot
                        // restart during the pause.
                        await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        lock (locker)
                        {
                            requestsQueue.Enqueue(request);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the full part list: missing parts are enqueued as requests, while parts already
        /// uploaded are fed straight to HandleResponseAsync so they count towards responses and
        /// progress.
        /// </summary>
        private async Task CreateRequestsAsync(List<AzurePart> parts, CancellationToken cancellationToken)
        {
            log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Already uploaded part numbers: {uploadedPartsInfo?.UploadedParts.Select(s => s.Value).IEnumerableToString(", ")}");
            log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Begin creation of uploadPartRequests...");

            lock (locker)
            {
                // Cleared first so a retried initialization does not enqueue the same parts twice.
                requestsQueue.Clear();
            }

            partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);
            log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Parts count: {partsCount}. Part size: {partSize}");

            // A non-zero remainder means a shorter last part; e.g. fileSize 250 and partSize 100
            // give 50, so part 3 starts at (3 - 1) * 100 = 200 and ends at 200 + 50 - 1 = 249.
            // With remainder 0 every part keeps partSize.
            var lastPartSize = fileSize % partSize;
            for (var i = 1; i <= partsCount; i++)
            {
                var currentPartSize = partSize;
                if (lastPartSize > 0)
                    currentPartSize = (i == partsCount) ? lastPartSize : partSize;

                var rangeStart = (i - 1) * partSize;
                // Recorded for every part, including replayed ones, before HandleResponseAsync
                // reads it.
                partLengths[i] = currentPartSize;
                // SingleOrDefault throws if two uploaded entries share a part number.
                var part = parts.SingleOrDefault(p => p.PartNumber == i);
                if (part == null)
                {
                    var request = new AzureUploadPartRequest
                    {
                        ContainerName = containerName,
                        BlobName = blobName,
                        BlockId = i.ToString("D5"),
                        PartNumber = i,
                        PartSize = currentPartSize,
                        RangeBytesStart = rangeStart,
                        RangeBytesEnd = rangeStart + currentPartSize - 1,
                        FilePath = filePath
                    };
                    lock (locker)
                    {
                        requestsQueue.Enqueue(request);
                    }
                    log.LogInfo($"{nameof(CreateRequestsAsync)} :: " +
                                $"Job id: {jobMetaInfo}. File path: {filePath}." +
                                $" Enqueue upload request with part number: {i}.");
                }
                else
                {
                    // The stored key is used as the block id unchanged, so it must be in the same
                    // encoded form ExecuteRequestAsync returns for PutBlockList to accept it.
                    var response = new AzureUploadPartResponse()
                    {
                        PartNumber = (int)part.PartNumber, 
                        BlockId = uploadedPartsInfo
                            ?.UploadedParts.FirstOrDefault(s => s.Value == part.PartNumber).Key
                    };
                    // A null parent request skips the timing branch in HandleResponseAsync.
                    await HandleResponseAsync(response, null, cancellationToken);
                }
            }

            log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Total uploadPartRequests count: {requestsQueue.Count}");
            log.LogInfo("Parts in queue for uploading : {0}", requestsQueue.Select(s => s.PartNumber).IEnumerableToString(", "));
        }

        /// <summary>
        /// Retry policy for the commit loop in CompleteRequestsAsync; unlike the initialization
        /// loop it does not treat the archived-blob exception as fatal, and it raises the timeout
        /// before pausing.
        /// </summary>
        private void HandleExceptionWithRetry(Exception e,
            ref int retryCount)
        {
            var innerException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            partRequestProcessorManager.LogError(e, $"AzureUploadPartRequestProcessor::Initialize request failed. Job id: {jobMetaInfo}. File path: {filePath}.  Message: {innerException.Message}");
            log.LogError($"Retry count: {++retryCount}");

            if (e is AzureContainerNotFound || e is AzureBlobNotExistException ||
                e is AzureInvalidCredentialsException)
            {
                log.LogError(
                    $"Job id: {jobMetaInfo}. File path: {filePath}.  Request initializing failed... Message: {innerException.Message}");
                throw e;
            }

            if (e is TaskCanceledException)
            {
                log.LogError(
                    $"Task was cancelled... Job id: {jobMetaInfo}. File path: {filePath}. Message: {innerException.Message}");
                throw e;
            }

            if (retryCount >= retryCountMaxValue)
            {
                var message =
                    $"Job id: {jobMetaInfo}. Retry count exceeded {retryCountMaxValue}. Error message: {innerException.Message}";
                partRequestProcessorManager.LogError(e, message);
                throw new RetryCountExceededException(message);
            }

            currentTimeout = this.IncreaseTimeSpan(currentTimeout);
            // Blocks the calling thread for the pause before CompleteRequestsAsync tries again.
            Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        /// <summary>
        /// Sends the final 100 percent event; fields not set here, such as PartNumber and BlockId,
        /// keep whatever the last event left.
        /// </summary>
        private async Task ReportProgressCompletion(CancellationToken cancellationToken)
        {
            progress.Progress = 100;
            progress.BlobName = blobName;
            progress.ContainerName = containerName;
            progress.Path = filePath;
            progress.IsCancelled = false;
            progress.IsError = false;
            progress.JobMetaInfo = jobMetaInfo;
            await OnProgressAsync(progress, cancellationToken);
        }
    }
}
