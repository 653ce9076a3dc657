/*
 * Uploads one local file to an Azure block blob, resuming from previously staged blocks when
 * `uploadedPartsInfo` lists them. If the file fits in one part, `InitializeRequestsAsync` sends it
 * with a single SDK upload and the SDK reports bytes through `Report`. Otherwise
 * `CreateRequestsAsync` queues one request per missing part and replays already-staged parts as
 * responses. `ExecuteRequestAsync` then stages each queued part, `HandleResponseAsync` records it,
 * and `CompleteRequestsAsync` commits the block list in part order. Retryable failures lengthen
 * `currentTimeout` and requeue the part; the queue and stopwatches are shared with the base class
 * and guarded by `locker`.
 */
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.AzureInteraction.Exceptions;
using CloudInteractionManager.Managers;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.AzureInteraction
{

#nullable enable
    public class AzureUploadPartRequestProcessor : PartsRequestProcessor<AzureUploadPartRequest, AzureUploadPartResponse, AzureUploadProgress>, IProgress<long>
    {

        private string filePath;
        private string blobName;
        private long fileSize;
        private long partSize;
        /// <summary>
        /// Read only in the constructor, where it bounds the calculated part size.
        /// </summary>
        private long minimumPartSize;
        private string jobMetaInfo;
        private string containerName;
        /// <summary>
        /// Resume data: `UploadedParts` maps each staged block id (key) to its part number (value),
        /// and `PartSize` is the size those blocks were cut with.
        /// </summary>
        private AzureUploadedPartsInfo uploadedPartsInfo;
        private PartRequestProcessorManager partRequestProcessorManager;
        private int maxUploadSimultaneousNetConnections;
        private int throttlingRetryTimeoutSec;
        /// <summary>
        /// Number of parts the file is split into. It is set to 0 after a single-shot upload, which
        /// makes `CompleteRequestsAsync` skip the block commit.
        /// </summary>
        private int partsCount;
        /// <summary>
        /// Set just before the upload begins and read by `Report` to compute throughput.
        /// </summary>
        private DateTime start;

        /// <summary>
        /// Needs `uploadedPartsInfo.FilePath` to point at an existing file, because the size is
        /// read here. The blob name is the file name without its directory.
        /// </summary>
        public AzureUploadPartRequestProcessor(
            IConfiguration configuration,
            ILog log,
            AuthModelBase authModel,
            string containerName,
            long minimumPartSize,
            int maxUploadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            AzureUploadedPartsInfo uploadedPartsInfo) : base(configuration, authModel, log)
        {
            partRequestProcessorManager = new PartRequestProcessorManager(log);
            this.authModel = authModel;
            this.filePath = uploadedPartsInfo.FilePath;
            this.fileSize = FileHelper.GetFileSize(filePath);
            this.jobMetaInfo = uploadedPartsInfo.JobMetaInfo;
            this.containerName = containerName;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            this.uploadedPartsInfo = uploadedPartsInfo;
            this.minimumPartSize = minimumPartSize;
            blobName = FileHelper.GetFileName(filePath);

            // A fresh upload, or resume data with no recorded part size, gets a newly calculated
            // part size. A resumed upload must keep the stored size, otherwise the byte ranges of
            // new parts would not line up with blocks already staged under the old size.
            if (!uploadedPartsInfo.UploadedParts.Any() || uploadedPartsInfo.PartSize == 0)
            {
                partSize =
                    partRequestProcessorManager.CalculateDesiredPartSize(
                        fileSize,
                        minimumPartSize,
                        50000L,
                        100000000L,
                        5497558138880L);

                log.LogWarning($"Job id: {jobMetaInfo}, file path: {filePath} - Calculated desired part size: {partSize}, desired network connections: {maxUploadSimultaneousNetConnections}");
            }
            else 
            {
                partSize = uploadedPartsInfo.PartSize;
            }
        }

        /// <summary>
        /// Exposes the configured connection limit to the base class. This limit does not govern
        /// the single-shot path, which sets its own concurrency in `InitializeRequestsAsync`.
        /// </summary>
        protected override int MaxSimultaneousNetConnections => maxUploadSimultaneousNetConnections;

        /// <summary>
        /// Stages one part as an uncommitted block. Nothing becomes visible in the blob until
        /// `CompleteRequestsAsync` commits the block ids gathered from these responses.
        /// </summary>
        protected override async Task<AzureUploadPartResponse> ExecuteRequestAsync(AzureUploadPartRequest request, CancellationToken cancellationToken)
        {
            // The stopwatch is keyed by the request object, so `HandleResponseAsync` can find it
            // only when it receives the same request instance as `parentRequest`.
            lock (locker)
            {
                stopwatches[request] = new Stopwatch();
                stopwatches[request].Start();
            }
            log.LogInfo($"{nameof(ExecuteRequestAsync)} :: Job id: {jobMetaInfo}. File path: {request.FilePath}. Part number: {request.PartNumber}");
            // Uses `currentTimeout`, which the response and exception handlers adjust as parts
            // finish or fail.
            var blockBlob = AzureStorageHelper.GetBlockBlobReference((AzureAuthModel)authModel, blobName, currentTimeout);
            using (FileStreamWithHashResult fileStreamWithHash = GetFileStreamWithHash(request, filePath, cancellationToken).Result)
            {
                // `request.BlockId` is the part number padded to 12 digits. This keeps every block
                // id the same length, which Azure requires for the blocks of one blob, and the id
                // is base64-encoded as the service expects.
                var blockId = StringHelper.StringToBase64String(request.BlockId);
                log.LogInfo($"{nameof(ExecuteRequestAsync)} :: PutBlock method started. Job id: {jobMetaInfo}. File path: {request.FilePath}. Part number: {request.PartNumber}");
                // The MD5 arrives as a base64 string and is decoded to raw bytes, so the service
                // can check the staged content against it.
                await blockBlob.StageBlockAsync(blockId, fileStreamWithHash.Data, Convert.FromBase64String(fileStreamWithHash.MD5Hash), null, null, cancellationToken);
                log.LogInfo($"{nameof(ExecuteRequestAsync)} :: PutBlock method finished. Job id: {jobMetaInfo}. File path: {request.FilePath}. Part number: {request.PartNumber}");
                // The returned `BlockId` is already encoded, so `CompleteRequestsAsync` can commit
                // it as is.
                return new AzureUploadPartResponse
                {
                    BlobName = request.BlobName,
                    BlockId = blockId,
                    PartNumber = request.PartNumber,
                    ContentLength = request.PartSize,
                    StartPosition = request.RangeBytesStart
                };
            }
        }

        /// <summary>
        /// Records a finished part, either freshly staged or replayed from resume data. When
        /// `parentRequest` is null, as for replayed parts, the timing step is skipped.
        /// </summary>
        protected override async Task HandleResponseAsync(AzureUploadPartResponse response, AzureUploadPartRequest? parentRequest, CancellationToken cancellationToken)
        {
            try
            {
                if ((parentRequest != null)
                    && (stopwatches[parentRequest] != null))
                {
                    stopwatches[parentRequest].Stop();
                    TimeSpan elapsed = stopwatches[parentRequest].Elapsed;
                    // Recomputes the per-request timeout from how long this part took, bounded by
                    // the default and maximum per-request values.
                    currentTimeout = partRequestProcessorManager.CalculateTimeSpan(
                            elapsed,
                            defaultTimeoutPerRequest,
                            maxAllowedTimeSpanPerRequest.TotalMilliseconds);

                    stopwatches.Remove(parentRequest);
                    var speed = PartRequestProcessorHelper.CalculateSpeedMbytesPerSeconds(parentRequest.PartSize, elapsed);
                    log.LogInfo($"{nameof(AzureUploadPartRequestProcessor)}:: {nameof(this.HandleResponseAsync)} :: Current timeout: {currentTimeout}");
                    log.LogInfo($"{nameof(AzureUploadPartRequestProcessor)}:: {nameof(HandleResponseAsync)} :: Job id: {jobMetaInfo}. Blob name: {response.BlobName}. Upload of part {response.PartNumber} takes {elapsed}. Speed: {speed} Mb/s");
                }
                responses.Add(response);
                // Adds the part's real length from `partLengths`, so a short last part counts only
                // its own bytes.
                transferredSize += partLengths[response.PartNumber];
                // Progress is scaled to 99 so that 100 is reached only in
                // `ReportProgressCompletion`. For example, 250 of 1000 bytes gives 24.75.
                totalProgress = Math.Round((double)transferredSize / (double)fileSize * 99, 2);
                log.LogInfo($"Job id: {jobMetaInfo}. Blob name: {filePath}. Transferred size: {transferredSize}");
                progress.BytesRangeStart = response.StartPosition;
                progress.PartNumber = response.PartNumber;
                progress.Progress = totalProgress;
                progress.Path = filePath;
                progress.ContainerName = containerName;
                progress.IsCancelled = false;
                progress.ContentLength = partSize;
                progress.JobMetaInfo = jobMetaInfo;
                progress.BlobName = response.BlobName;
                progress.BlockId = response.BlockId;
                await OnProgressAsync(progress, cancellationToken);
                processedPartsCount++;
                log.LogInfo($"Job id: {jobMetaInfo}. Blob name: {response.BlobName}.  Processed parts count: {processedPartsCount} / {partsCount}");
            }
            catch (Exception e)
            {
                log.LogInfo($"AzureUploadPartRequestProcessor:HandleResponseAsync: " + e.Message);
                if (e is AzureContainerNotFound
                   || e is AzureBlobNotExistException)
                {
                    throw;
                }
                partRequestProcessorManager.LogError(e, "AzureUploadPartRequestProcessor::HandleResponseAsync");

            }
        }

        /// <summary>
        /// Progress callback for the SDK during the single-shot upload; `value` is the cumulative
        /// number of bytes sent so far. It is set as `ProgressHandler` only on the options used by
        /// `UploadAsync`, so the staged-block path does not call it.
        /// </summary>
        public void Report(long value)
        {
            string name = FileHelper.GetFileName(this.filePath);
            this.log.LogInfo("Job id: " + this.jobMetaInfo + ". Blob name: " + this.filePath + ". Transferred size: " + value);
            // The previous cumulative total becomes the range start before `transferredSize` is
            // overwritten.
            progress.BytesRangeStart = transferredSize;
            this.transferredSize = value;
            this.totalProgress = Math.Round((double)transferredSize / (double)fileSize * 99, 2);
            // The old count is stored here so the check below can detect when a new part boundary
            // has been crossed.
            progress.PartNumber = processedPartsCount;
            progress.Progress = totalProgress;
            progress.Path = filePath;
            progress.ContainerName = containerName;
            progress.IsCancelled = false;
            progress.ContentLength = partSize;
            progress.JobMetaInfo = jobMetaInfo;
            progress.BlobName = FileHelper.GetFileName(this.filePath);
            progress.BlockId = processedPartsCount.ToString();
            var endTime = DateTime.Now;
            var speed = PartRequestProcessorHelper.CalculateSpeedMbytesPerSeconds(value, endTime - start);
            // Ceiling division turns bytes into completed parts. With a part size of 100 and a
            // value of 250, the result is (250 + 99) / 100 = 3.
            processedPartsCount = (int)((value + partSize - 1) / partSize);
            if (processedPartsCount > progress.PartNumber)
            {

                this.log.LogInfo("Job id: " + this.jobMetaInfo + ". Blob name: " + name + ".  Processed parts count: " + this.processedPartsCount + " / " + this.partsCount + " Speed " + speed + " Mb/s");
                // Fire-and-forget, because the SDK calls `Report` synchronously. The event is
                // raised only when the count grows, not on every byte report.
                _ = Task.Run(() => OnProgressAsync(progress, CancellationToken.None));
            }
        }
        /// <summary>
        /// Validates the target and then either uploads the whole file at once or builds the part
        /// queue. The whole step, validation included, is repeated until it succeeds or a
        /// non-retryable error occurs.
        /// </summary>
        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {
            bool requestCreated = false;
            var retryCount = 0;
            this.log.LogInfo("AzureUploadPartRequestProcessor:: Job id: " + this.jobMetaInfo + ". File path: " + filePath + ". Uploading started.");
            do
            {
                try
                {
                    // Throws unless `authModel` is an `AzureAuthModel`, so the `as` cast that
                    // follows yields a non-null value.
                    PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(authModel);
                    var azureCredentials = authModel as AzureAuthModel;
                    await AzureValidationHelper.ValidatePathWithContainerAndThrow(
                        log,
                        azureCredentials.AccountName,
                        azureCredentials.AccountKey,
                        azureCredentials.ContainerName,
                        filePath,
                        azureCredentials.LoginRegion,
                        cancellationToken);
                    
                    var serviceClient = AzureStorageHelper.CreateServiceClient(azureCredentials);
                    var containerClient = serviceClient.GetBlobContainerClient(containerName);
                    var blockBlobClient = containerClient.GetBlockBlobClient(FileHelper.GetFileName(filePath));

                    // These options are used only by the single-shot `UploadAsync`. The fixed
                    // concurrency of 20 applies there, not `maxUploadSimultaneousNetConnections`.
                    var blobUploadOptions = new BlobUploadOptions
                    {
                        ProgressHandler = this,
                        TransferOptions = new StorageTransferOptions
                        {
                            InitialTransferSize = this.partSize,
                            MaximumTransferSize = this.partSize,
                            MaximumConcurrency = 20,
                        },
                    };
                    // The same tier rule is applied in `CompleteRequestsAsync`, so blobs built
                    // from staged blocks get their tier when the block list is committed.
                    if (azureCredentials.DaysFromHotToCool == -2)
                    {
                        blobUploadOptions.AccessTier =
                        azureCredentials.DaysFromCoolToArchive == -2
                        ? AccessTier.Archive
                        : AccessTier.Cool;
                    }


                    // Also the starting point for the speed figures logged by `Report`.
                    start = DateTime.Now;
                    if (this.fileSize <= partSize)   // File is too small, MPU is not necessary
                    {
                        partsCount = FileHelper.CalculateChunksForFile(this.fileSize, partSize);// set for Report(long value) function
                        // A retry opens a fresh stream, so a failed single-shot upload is resent
                        // from the first byte.
                        using (var fileStream = File.OpenRead(this.filePath))
                        {
                            await blockBlobClient.UploadAsync(fileStream, blobUploadOptions, cancellationToken);
                        }
                        requestCreated = true;
                        // Zero tells `CompleteRequestsAsync` that there is no block list to
                        // commit.
                        partsCount = 0;
                    }
                    else
                    {
                        var parts = new List<AzurePart>();

                        if (uploadedPartsInfo?.UploadedParts is null || !uploadedPartsInfo.UploadedParts.Any())
                        {
                            this.log.LogInfo($"Job id: " + jobMetaInfo + ". File path: " + filePath + ". Upload id is not specified. Begin initiation of multiple uploads");
                        }
                        else
                        {
                            // Converts the stored id-to-number map into parts that
                            // `CreateRequestsAsync` replays instead of uploading.
                            parts.AddRange(uploadedPartsInfo.UploadedParts.Select(s => new AzurePart { BlockId = s.Key, PartNumber = s.Value }));
                        }

                        await CreateRequestsAsync(parts, cancellationToken);
                        requestCreated = true;
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged by their innermost cause, but the retry decision below
                    // tests the outer exception type.
                    var ume = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                    this.log.LogError($"{nameof(AzureUploadPartRequestProcessor)}::Initialize request failed. Job id: {this.jobMetaInfo}. File path: {this.filePath}. Message: {ume.Message}");
                    this.log.LogError($"Retry count: {++retryCount}");

                    // These failures cannot be fixed by waiting, so they end the upload at once.
                    if (e is AzureContainerNotFound
                        || e is AzureBlobNotExistException
                        || e is AzureInvalidCredentialsException
                        || e is AzureOperationNotPermittedOnAnArchivedBlobException)
                    {
                        partRequestProcessorManager.LogError(e, $"Job id: {this.jobMetaInfo}. File path: {this.filePath}. Request initializing ");
                        throw;
                    }

                    if (e is TaskCanceledException)
                    {
                        partRequestProcessorManager.LogError(e, $"Job id: {this.jobMetaInfo}. File path: {this.filePath}. Task was cancelled... ");
                        throw;
                    }

                    // `retryCount` is incremented before this check, so at most
                    // `retryCountMaxValue` attempts are made in total.
                    if (retryCount >= this.retryCountMaxValue)
                    {
                        var errorMessage = $"Job id: {this.jobMetaInfo}. File path: {this.filePath}. Retry count exceeded {this.retryCountMaxValue}. Error message: {ume.Message}";
                        log.LogError(errorMessage);

                        throw new CloudInteractionManager.Exceptions.RetryCountExceededException(errorMessage);
                    }

                    // Blocks the thread for the throttling interval before the whole
                    // initialization is tried again.
                    Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                }
            } while (!requestCreated);
        }

        /// <summary>
        /// Commits the staged blocks in part order, with retries, and then reports 100% progress.
        /// After a single-shot upload `partsCount` is 0, so the loop is skipped and only the
        /// completion is reported.
        /// </summary>
        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {
            bool multipleUploadCompleted = partsCount == 0;
            var retryCount = 0;
            this.log.LogInfo("CompleteRequestsAsync:: Job id: " + this.jobMetaInfo + ", File path: " + filePath);
            while (!multipleUploadCompleted)
            {
                try
                {
                    PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(authModel);
                    var azureCredentials = authModel as AzureAuthModel;
                    await AzureValidationHelper.ValidatePathWithContainerAndThrow(log, azureCredentials.AccountName, azureCredentials.AccountKey, azureCredentials.ContainerName, filePath, azureCredentials.LoginRegion, cancellationToken);
                    var serviceClient = AzureStorageHelper.CreateServiceClient(azureCredentials);
                    var containerClient = serviceClient.GetBlobContainerClient(containerName);
                    var blockBlobClient = containerClient.GetBlockBlobClient(blobName);

                    var commitBlockListOptions = new CommitBlockListOptions();
                    if (azureCredentials.DaysFromHotToCool == -2)
                    {
                        commitBlockListOptions.AccessTier =
                        azureCredentials.DaysFromCoolToArchive == -2
                        ? AccessTier.Archive
                        : AccessTier.Cool;
                    }

                    // The commit happens only when a response exists for every part. If the counts
                    // differ, no commit is made, yet the loop still ends and completion is
                    // reported.
                    if (partsCount == responses.Count && (partsCount != 0))
                    {
                        // Sorting by part number makes the committed block order match the byte
                        // order of the file, whatever order the parts finished in.
                        await blockBlobClient.CommitBlockListAsync(
                                               responses.OrderBy(s => s.PartNumber).Select(s => s.BlockId).ToList(),
                                               commitBlockListOptions,
                                               cancellationToken);
                    }
                    multipleUploadCompleted = true;

                }
                catch (Exception e)
                {
                    HandleExceptionWithRetry(e, ref retryCount);
                }
            }
            await ReportProgressCompletion(cancellationToken);
            this.log.LogInfo("CompleteRequestsAsync:: Job id: " + this.jobMetaInfo + ", File path: " + filePath + ". Completed! ");
        }


        /// <summary>
        /// Decides how to handle a failure by checking the credentials again. A valid result, or
        /// one that differs only by region, leads to a retry with a longer timeout; any other
        /// result, or a non-Azure auth model, leads to a rethrow.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
        {
            if (authModel is AzureAuthModel) 
            {
                var azureCredentials = (AzureAuthModel)authModel;
                Common.Models.Azure.AzureCredentialsModelValidationResult azureValidationresult =
                    await AzureValidationHelper.ValidateCredentialsAsync(log, 
                    azureCredentials.AccountName, 
                    azureCredentials.AccountKey, 
                    azureCredentials.ContainerName, 
                    azureCredentials.LoginRegion);
                log.LogWarning($"{nameof(AzureUploadPartRequestProcessor)}::TaskCanceledException. Job id: {jobMetaInfo}. File path: {this.filePath} Checking credentials - {azureValidationresult.AzureCredentialsModelValidationEnum}");
                if (azureValidationresult.AzureCredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.Ok || azureValidationresult.AzureCredentialsModelValidationEnum == CloudReplicatorValidationAndErrorCodes.AzureInvalidRegion)
                {
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
                else 
                {
                    return ExceptionHandlerAction.Rethrow;
                }
            }
            else 
            {
                return ExceptionHandlerAction.Rethrow;
            }

        }

        /// <summary>
        /// Classifies a failed part. The checks run in order, and the first match decides between a
        /// cancelled report (`None`), `Retry` with a longer timeout, or `Rethrow` for anything
        /// unmatched.
        /// </summary>
        protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, AzureUploadPartRequest request, CancellationToken cancellationToken)
        {
            log.LogError($"{nameof(AzureUploadPartRequestProcessor)}::HandleExceptionAsync Exception occured. " +
                $"Job id: {jobMetaInfo}." +
                $"File path: {request.FilePath}: part {request.PartNumber}.");
            // Cancel all running async calls if any
            if (cancellationToken.IsCancellationRequested)
            {
                // Queued parts are dropped whenever cancellation was requested, even if the
                // exception itself is not a cancellation.
                ClearRequestQueue();
            }
            var ume = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            // The inner exception is checked as well, because the SDK may wrap the cancellation.
            if (e is TaskCanceledException
                || ume is TaskCanceledException)
            {
                log.LogDebug($"{nameof(AzureUploadPartRequestProcessor)}::TaskCanceledException occured. " +
                    $"Job id: {jobMetaInfo}." +
                    $"File path: {request.FilePath}: part {request.PartNumber}. " +
                    $"Cancellation token: {cancellationToken.IsCancellationRequested} - cancelled");

                // A real cancellation reports a cancelled progress event for this part and returns
                // `None`, so the part is neither retried nor rethrown. `CancellationToken.None` is
                // used so the report itself is not cancelled.
                if (cancellationToken.IsCancellationRequested)
                {
                    this.progress.Progress = 100;
                    this.progress.ContainerName = containerName;
                    this.progress.BlobName = blobName;
                    this.progress.Path = filePath;
                    this.progress.BlockId = request.BlockId;
                    this.progress.PartNumber = request.PartNumber;
                    this.progress.BytesRangeStart = request.RangeBytesStart;
                    this.progress.ContentLength = request.PartSize;
                    this.progress.IsCancelled = true;
                    this.progress.JobMetaInfo = jobMetaInfo;

                    await OnProgressAsync(this.progress, CancellationToken.None);
                    return ExceptionHandlerAction.None;
                }
                else
                {
                    // A `TaskCanceledException` without a cancellation request is treated as a
                    // request timeout, so the part is retried with a longer timeout.
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }

            if (e is AggregateException && ume is HttpRequestException)
            {
                log.LogDebug($"{nameof(AzureUploadPartRequestProcessor)}::HandleExceptionAsync. Retry.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }
            if (e is HttpRequestException || e is WebException || ume is HttpRequestException || ume is WebException)
            {
                log.LogDebug($"{nameof(AzureUploadPartRequestProcessor)}::HandleExceptionAsync. Retry.");
                currentTimeout = IncreaseTimeSpan(currentTimeout);
                return ExceptionHandlerAction.Retry;
            }

            // Other aggregate errors are retried only when `ErrorsHelper` recognizes a lost
            // connection. Otherwise they fall through to the storage-error check.
            if (e is AggregateException)
            {
                int nativeErrorCode = ErrorsHelper.GetNativeErrorCode(e);
                log.LogInfo($"nativeErrorCode: {nativeErrorCode}");

                if (ErrorsHelper.DetectConnectionLostException(e))
                {
                    log.LogDebug($"{nameof(AzureUploadPartRequestProcessor)}::HandleExceptionAsync. Retry.");
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }
            if (ume is RequestFailedException)
            {
                var concreteException = (RequestFailedException)ume;
                log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Error type: {ume.GetType().Name}. Message: {ume.Message}." +
                    $"ErrorCode: {concreteException.ErrorCode}");
                // Only these two service error codes are retried; every other storage error is
                // rethrown.
                if (concreteException.ErrorCode == "OperationTimedOut"
                    || concreteException.ErrorCode == "ServerBusy")
                {
                    log.LogInfo($"{nameof(AzureUploadPartRequestProcessor)}::HandleExceptionAsync. Retry.");
                    currentTimeout = IncreaseTimeSpan(currentTimeout);
                    return ExceptionHandlerAction.Retry;
                }
            }
            return ExceptionHandlerAction.Rethrow;
        }

        /// <summary>
        /// Carries out the decision from `HandleExceptionAsync`. On `Retry`, the same request is
        /// requeued after the throttling delay; on `None`, the request is neither requeued nor
        /// rethrown.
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
                        await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        // The queue is shared with the base class's workers, so it is changed only
                        // under `locker`.
                        lock (locker)
                        {
                            requestsQueue.Enqueue(request);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Splits the file into fixed-size parts numbered from 1, queues those not yet staged, and
        /// replays the staged ones through `HandleResponseAsync` so their bytes count toward
        /// progress and their ids join `responses`.
        /// </summary>
        private async Task CreateRequestsAsync(List<AzurePart> parts, CancellationToken cancellationToken)
        {
            this.log.LogInfo("Job id: " + this.jobMetaInfo + ". File path: " + this.filePath + ". Already uploaded part numbers: " + StringHelper.IEnumerableToString<long>(uploadedPartsInfo?.UploadedParts.Select(s => s.Value), ", "));
            this.log.LogInfo("Job id: " + this.jobMetaInfo + ". File path: " + this.filePath + ". Begin creation of uploadPartRequests...");

            lock (locker)
            {
                // Clearing first prevents a retried `InitializeRequestsAsync` from queuing the
                // same parts twice.
                requestsQueue.Clear();
            }
            partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);
            log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Parts count: {this.partsCount}. Part size: {this.partSize}");

            // A nonzero remainder means the last part is shorter. For a 250-byte file with a part
            // size of 100, split into three parts, parts 1 and 2 are 100 bytes and part 3 is 50
            // bytes covering bytes 200 to 249.
            long lastPart = fileSize % partSize;

            for (int i = 1; i <= partsCount; i++)
            {
                var uploadPartRequestLength = this.partSize;
                if (lastPart > 0)
                {
                    uploadPartRequestLength = i == partsCount ? lastPart : this.partSize;
                }
                long rangeBytesStart = (i - 1) * partSize;
                // This is filled for every part, replayed ones included, before
                // `HandleResponseAsync` reads it for the progress total.
                partLengths[i] = uploadPartRequestLength;
                // `SingleOrDefault` throws if the resume data holds two entries with the same part
                // number.
                var part = parts.SingleOrDefault(p => p.PartNumber == i);

                if (part == null)
                {
                    var uploadPartRequest = new AzureUploadPartRequest
                    {
                        ContainerName = containerName,
                        BlobName = blobName,
                        BlockId = i.ToString("D12"),
                        PartNumber = i,
                        PartSize = uploadPartRequestLength,
                        RangeBytesStart = rangeBytesStart,
                        RangeBytesEnd = rangeBytesStart + uploadPartRequestLength - 1,
                        FilePath = filePath
                    };
                    lock (locker)
                    {
                        requestsQueue.Enqueue(uploadPartRequest);
                    }
                    log.LogInfo($@"{nameof(CreateRequestsAsync)} :: Job id: {jobMetaInfo}. File path: {filePath}." + $" Enqueue upload request with part number: {i}.");
                }
                else
                {
                    // The replayed response carries the stored block id, which
                    // `CompleteRequestsAsync` commits next to the newly staged ids.
                    var response = new AzureUploadPartResponse
                    {
                        PartNumber = (int)part.PartNumber,
                        BlockId = uploadedPartsInfo?.UploadedParts.FirstOrDefault(s => s.Value == part.PartNumber).Key
                    };
                    await HandleResponseAsync(
                        response,
                        null,
                        cancellationToken);
                }
            }
            this.log.LogInfo("Job id: " + this.jobMetaInfo + ". File path: " + this.filePath + ". Total uploadPartRequests count: " + this.requestsQueue.Count);
            this.log.LogInfo("Parts in queue for uploading : {0}", new object[]
            {
                StringHelper.IEnumerableToString<int>((from s in requestsQueue select s.PartNumber).ToArray(), ", ")
            });
        }

        /// <summary>
        /// Retry policy for the commit step. Missing resources, bad credentials and cancellation
        /// are rethrown; otherwise the timeout is raised and the thread sleeps, up to
        /// `retryCountMaxValue` attempts. Unlike initialization, an archived-blob error here is
        /// retried.
        /// </summary>
        private void HandleExceptionWithRetry(Exception e, ref int retryCount)
        {
            var ume = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            partRequestProcessorManager.LogError(e, $"{nameof(AzureUploadPartRequestProcessor)}::Initialize request failed. Job id: {this.jobMetaInfo}. File path: {this.filePath}.  Message: {ume.Message}");
            this.log.LogError($"Retry count: {++retryCount}");

            if (e is AzureContainerNotFound
                || e is AzureBlobNotExistException
                || e is AzureInvalidCredentialsException)
            {
                log.LogError($"Job id: {this.jobMetaInfo}. File path: {this.filePath}.  Request initializing failed... Message: {ume.Message}");
                throw e;
            }

            if (e is TaskCanceledException)
            {
                log.LogError($"Task was cancelled... Job id: {this.jobMetaInfo}. File path: {this.filePath}. Message: {ume.Message}");
                throw e;
            }

            if (retryCount >= retryCountMaxValue)
            {
                var errorMessage = $"Job id: {this.jobMetaInfo}. Retry count exceeded {this.retryCountMaxValue}. Error message: {ume.Message}";
                partRequestProcessorManager.LogError(e, errorMessage);
                throw new CloudInteractionManager.Exceptions.RetryCountExceededException(errorMessage);
            }

            // The longer timeout applies to the next commit attempt.
            currentTimeout = IncreaseTimeSpan(currentTimeout);
            Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        /// <summary>
        /// Marks the upload as finished at 100%. Fields not set here, such as the part number and
        /// block id, keep the values of the last progress event.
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
#nullable restore
}
