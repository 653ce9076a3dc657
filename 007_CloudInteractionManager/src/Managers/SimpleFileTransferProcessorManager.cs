/*
 * Helpers for the simple file transfer pipeline: CreateRequests splits a local file into
 * byte-range part requests and hands each one to caller-supplied queue callbacks, ReadFile loads
 * one such range into memory as a response, and HandleExceptionAction decides whether a failed
 * part is rethrown or queued again after a delay. The manager keeps no state of its own beyond the
 * logger. The request queue, the list of finished parts and the retry handling all live with the
 * caller and are reached only through delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using CloudInteractionManager.SimpleFileTransfer;
using CloudInteractionManager.SimpleFileTransfer.Exceptions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.SimpleFileTransfer;
using CloudInteractionManager.AWS.S3;

namespace CloudInteractionManager.Managers
{
    public class SimpleFileTransferProcessorManager
    {
        private readonly ILog logger;
        public SimpleFileTransferProcessorManager(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Runs on a background task: it checks the credentials, clears the caller's queue, then
        /// queues one request per part. Part numbers are 1-based and compared against
        /// processedParts, so a part in that list is passed to handleProcessedResponseAsync instead
        /// of being queued.
        /// </summary>
        public Task CreateRequests<TRequest, TResponse>(List<int> processedParts, Common.Models.AuthModelBase authModel, long defaultPartSize, string filePath, string destinationFilePath, Action clearRequestsQueue, Action<TRequest> addRequestToRequestsQueue
        , Func<TRequest, CancellationToken, Task> handleProcessedResponseAsync, CancellationToken cancellationToken)
        where TRequest : BaseSimpleFileTransferPartRequest, new()
        where TResponse : BaseSimpleFileTransferPartResponse, new()
        {
            return Task.Factory.StartNew(() =>
            {
                var currentFileSize = FileHelper.GetFileSize(filePath);

                if (processedParts.Any())
                {
                    logger.LogWarning("   ----- Already uploaded parts: {0}", StringHelper.IEnumerableToString(processedParts, ", "));
                }

                // Only SimpleFileTransferAuthModel is accepted; any other type, including null,
                // throws before the queue is touched.
                if (!(authModel is SimpleFileTransferAuthModel))
                {
                    throw new SimpleFileTransferAuthenticationException("Incorrect authentication type. Expected: " + typeof(SimpleFileTransferAuthModel).Name);
                }

                var simpleFileTransferAuthModel = (SimpleFileTransferAuthModel)authModel;
                // Validation runs before the queue is cleared, so bad credentials leave the
                // existing queued requests in place.
                SimpleFileTransferValidationHelper.ValidateCredentialsAndThrow(simpleFileTransferAuthModel, true).Wait(cancellationToken);
                clearRequestsQueue();

                var numParts = FileHelper.CalculateChunksForFile(currentFileSize, defaultPartSize);
                // Byte count of the final, shorter part. It is 0 when the file divides evenly or
                // the part size is 0, and in that case every part uses the full defaultPartSize.
                long lastPartSize = defaultPartSize == 0 ? defaultPartSize : currentFileSize % defaultPartSize;
                logger.LogInfo($"     Parts count: {numParts}");

                if (numParts != 0)
                {
                    for (int i = 1; i <= numParts; i++)
                    {
                        var size = defaultPartSize;
                        // Example: for a 10-byte file with 4-byte parts, if the helper returns 3
                        // parts, lastPartSize is 2. Parts 1 and 2 then span bytes 0-3 and 4-7, and
                        // part 3 spans bytes 8-9 with size 2.
                        if (lastPartSize > 0)
                        {
                            size = i == numParts ? lastPartSize : defaultPartSize;
                        }
                        // The offset is computed in long because defaultPartSize is long. It
                        // depends only on the part index, so every part starts at a multiple of
                        // defaultPartSize.
                        long startBytes = (i - 1) * defaultPartSize;
                        var request = new TRequest
                        {
                            FilePath = filePath,
                            BytesRangeStart = startBytes,
                            BytesRangeEnd = startBytes + size - 1,
                            RangeSize = size,
                            PartSize = size,
                            DestinationPath = destinationFilePath
                        };

                        if (processedParts.Contains(i))
                        {
                            handleProcessedResponseAsync(request, cancellationToken);
                            continue;
                        }

                        addRequestToRequestsQueue(request);
                    }
                }
                else
                {
                    // With zero parts, one request is still queued, covering offset 0 to
                    // lastPartSize with zero sizes.
                    long startBytes = 0;
                    var request = new TRequest
                    {
                        FilePath = filePath,
                        BytesRangeStart = startBytes,
                        BytesRangeEnd = lastPartSize,
                        DestinationPath = destinationFilePath,
                        RangeSize = 0,
                        PartSize = 0
                    };

                    addRequestToRequestsQueue(request);
                }
                return;
            }, cancellationToken);
        }

        /// <summary>
        /// Opens the file, seeks to BytesRangeStart and reads into a buffer whose length
        /// GetRangeSize derives from the request's start and end. The bytes are wrapped in a
        /// MemoryStream and returned with the request's range, part number and destination.
        /// Cancellation is checked before the task starts.
        /// </summary>
        public Task<TResponse> ReadFile<TResponse>(BaseSimpleFileTransferPartRequest request, string filePath, string destinationPath, CancellationToken cancellationToken)
        where TResponse : BaseSimpleFileTransferPartResponse, new()
        {
            cancellationToken.ThrowIfCancellationRequested();
            var partRequestProcessorManager = new PartRequestProcessorManager(logger);

            return Task.Factory.StartNew(() =>
            {
                using (var fs = FileHelper.OpenRead(filePath))
                {
                    fs.Position = request.BytesRangeStart;
                    var rangeSize = partRequestProcessorManager.GetRangeSize(request.BytesRangeStart, request.BytesRangeEnd);
                    var bytes = new byte[rangeSize];
                    fs.Read(bytes, 0, bytes.Length);

                    var response = new TResponse
                    {
                        InputStream = new System.IO.MemoryStream(bytes),
                        BytesRangeStart = request.BytesRangeStart,
                        BytesRangeEnd = request.BytesRangeEnd,
                        FilePath = filePath,
                        PartNumber = request.PartNumber,
                        FilePosition = request.BytesRangeStart,
                        DestinationPath = destinationPath
                    };
                    return response;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Rethrow propagates e to the caller. Retry waits throttlingRetryTimeoutSec seconds, then
        /// hands the same request back through addToRequestQueue. Any other action, or Retry with a
        /// null request, returns without doing anything.
        /// </summary>
        public async Task HandleExceptionAction<TRequest>(Exception e, TRequest request, ExceptionHandlerAction action, int throttlingRetryTimeoutSec, Action<TRequest> addToRequestQueue, Func<int> increaseRetryCount)
        where TRequest : BaseSimpleFileTransferPartRequest
        {
            switch (action)
            {
                case ExceptionHandlerAction.Rethrow:
                    throw e;
                case ExceptionHandlerAction.Retry:
                    if (request != null)
                    {
                        logger.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
                        await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                        addToRequestQueue(request);
                        return;
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
