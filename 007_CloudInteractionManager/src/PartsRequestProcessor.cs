/*
 * Base for transfers split into many part requests. A subclass fills requestsQueue in
 * InitializeRequestsAsync, and ProcessAsync then starts requests one at a time, keeping at most
 * MaxSimultaneousNetConnections in flight. WaitResponseAsync races those tasks against
 * currentTimeout and hands the first result to HandleResponseAsync, or routes any failure or
 * timeout to HandleExceptionAndThrowAsync. CompleteRequestsAsync runs once the queue and the
 * in-flight list are both empty. Timeouts come from configuration, and the class also offers
 * helpers to create a stub file, copy a stream into a byte range and read a range with its MD5
 * hash.
 */
using Amazon.S3;
using Common.Models;
using CloudInteractionManager;
using CloudInteractionManager.Base;
using CloudInteractionManager.Managers;
using Common.Helpers;
using Common.Interfaces;
using CloudInteractionManager.Exceptions;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.AzureInteraction;
using System.Net.Http;
using CloudInteractionManager.AWS.S3;

namespace CloudInteractionManager
{
    public abstract class PartsRequestProcessor<TRequest, TResponse, TProgress>
        where TRequest : class
        where TResponse : class
        where TProgress : new()
    {
        protected int retryCountMaxValue;

        protected AuthModelBase authModel;
        protected ILog log;

        /// <summary>
        /// Filled by subclasses and drained by ProcessAsync. Dequeue and Clear take locker.
        /// </summary>
        protected Queue<TRequest> requestsQueue;
        /// <summary>
        /// Tasks still in flight; taskRequests maps each Task.Id back to the request that started
        /// it, so a finished task can be tied to its request.
        /// </summary>
        private List<Task<TResponse>> tasks;
        protected List<TResponse> responses;
        protected TProgress progress;
        protected long transferredSize;
        protected double totalProgress;
        protected int processedPartsCount;

        protected Dictionary<int, long> partLengths;
        private Dictionary<int, TRequest> taskRequests;

        /// <summary>
        /// The constructor overwrites these four from configuration, in seconds, before the object
        /// can be used.
        /// </summary>
        protected TimeSpan maxAllowedTimeSpanPerRequest = TimeSpan.FromSeconds(300);
        protected TimeSpan increaseTimeoutStep = TimeSpan.FromSeconds(30);
        protected TimeSpan defaultTimeoutPerRequest = TimeSpan.FromSeconds(30);
        protected TimeSpan currentTimeout = Timeout.InfiniteTimeSpan;
        protected Dictionary<TRequest, Stopwatch> stopwatches = new Dictionary<TRequest, Stopwatch>();

        protected object locker = new object();


        /// <summary>
        /// Upper bound on tasks in flight that ProcessAsync enforces before starting another
        /// request.
        /// </summary>
        protected abstract int MaxSimultaneousNetConnections { get; }

        protected PartsRequestProcessor(IConfiguration configuration, AuthModelBase authModel, ILog log)
        {
            int retryCount = 0;
            bool configurationReceived = false;
            int retryMaxValue = 10;

            // A missing key makes int.Parse throw, which triggers a retry. The rethrow happens
            // when retryCount is already 10, so there are at most 11 tries with a blocking
            // 5-second sleep between them.
            do
            {
                try
                {
                    this.log = log;
                    this.authModel = authModel;
                    lock (locker)
                    {
                        // Every value is read as whole seconds, so "300" becomes a 300-second
                        // limit.
                        maxAllowedTimeSpanPerRequest = TimeSpan.FromSeconds((int.Parse(configuration["MaxAllowedTimeSpanPerRequest"])));
                        increaseTimeoutStep = TimeSpan.FromSeconds((int.Parse(configuration["IncreaseTimeoutStep"])));
                        currentTimeout = TimeSpan.FromSeconds(int.Parse(configuration["DefaultTimeoutPerRequest"]));
                        defaultTimeoutPerRequest = TimeSpan.FromSeconds(int.Parse(configuration["DefaultTimeoutPerRequest"]));
                        retryCountMaxValue = int.Parse(configuration["RetryCountMaxValue"]);
                        // The collections are created only after every setting has parsed, so a
                        // retry recreates them from scratch.
                        requestsQueue = new Queue<TRequest>();
                        responses = new List<TResponse>();
                        partLengths = new Dictionary<int, long>();
                        taskRequests = new Dictionary<int, TRequest>();
                        tasks = new List<Task<TResponse>>();
                        progress = new TProgress();
                        configurationReceived = true;
                    }
                }
                catch (Exception)
                {
                    log.LogError($"Getting config parameters failed. Attempt number: {retryCount}");
                    if (retryCount >= retryMaxValue)
                    {
                        throw;
                    }
                    retryCount++;
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            } while (!configurationReceived);

            log.LogInfo($"PartsRequestProcessor created. maxAllowedTimeSpanPerRequest: {maxAllowedTimeSpanPerRequest}, increaseTimeoutStep: {increaseTimeoutStep}");
        }

        /// <summary>
        /// Raised through OnProgressAsync on a thread-pool task.
        /// </summary>
        public event Action<TProgress> Progress;

        protected abstract Task<TResponse> ExecuteRequestAsync(TRequest request, CancellationToken cancellationToken);
        protected abstract Task HandleResponseAsync(TResponse response, TRequest parentRequest, CancellationToken cancellationToken);
        protected abstract Task InitializeRequestsAsync(CancellationToken cancellationToken);
        protected abstract Task CompleteRequestsAsync(CancellationToken cancellationToken);
        protected abstract Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling();
        protected abstract Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, TRequest request, CancellationToken token);
        protected abstract Task HandleExceptionAndThrowAsync(Exception e, TRequest request, CancellationToken token);

        public async Task ProcessAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await InitializeRequestsAsync(cancellationToken);

                // The condition is re-checked on each pass, so any request added to the queue
                // while a wait is running is started too.
                while (requestsQueue.Any() || tasks.Any())
                {
                    if (requestsQueue.Any())
                    {
                        TRequest request;
                        lock (locker)
                        {
                            // The request is taken before the capacity check, so it waits here
                            // until a slot frees up.
                            request = requestsQueue.Dequeue();
                        }

                        // Waiting for one completion first keeps the in-flight count at the limit.
                        // For example, with a limit of 4 and 4 tasks running, a fifth starts only
                        // after one finishes.
                        if (tasks.Count >= MaxSimultaneousNetConnections)
                        {
                            await WaitResponseAsync(cancellationToken);
                        }

                        Task<TResponse> task = ExecuteRequestAsync(request, cancellationToken);

                        tasks.Add(task);
                        // Keyed by Task.Id so WaitResponseAsync can find the request for whichever
                        // task completes.
                        taskRequests[task.Id] = request;
                    }
                    else if (tasks.Any())
                    {
                        await WaitResponseAsync(cancellationToken);
                    }
                }

                // Any exception from initialization, waiting or completion propagates to the
                // caller unchanged.
                await CompleteRequestsAsync(cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task WaitResponseAsync(CancellationToken cancellationToken)
        {
            Task<TResponse> task = null;
            TRequest request = default;
            try
            {
                var waitTimeoutTaskCTS = new CancellationTokenSource();
                // The continuation turns the delay into a null Task<TResponse> so it has the same
                // type as Task.WhenAny(tasks) and both can be raced. It still runs when the delay
                // is cancelled.
                Task<Task<TResponse>> timeoutTask = Task.Delay(currentTimeout, waitTimeoutTaskCTS.Token).ContinueWith(_ => (Task<TResponse>)(null));

                var requestsTask = Task.WhenAny(tasks);

                var timeResultTask = await Task.WhenAny(requestsTask, timeoutTask);

                // The winner is identified by comparing task IDs.
                if (timeResultTask.Id == requestsTask.Id)
                {
                    log.LogDebug("PartsRequestProcessor::WaitResponseAsync. WaitAny finished");
                    try
                    {
                        waitTimeoutTaskCTS.Cancel();
                    }
                    catch (Exception)
                    {
                        log.LogInfo("PartsRequestProcessor::WaitResponseAsync. WaitAny finished. Timer cancelled");
                    }

                    // The inner task is the request that finished first. Reading its Result throws
                    // AggregateException if that request faulted, which sends the failure to the
                    // catch block with the request already set.
                    task = timeResultTask.Result;
                    request = taskRequests[task.Id];

                    await HandleResponseAsync(task.Result, request, cancellationToken);
                }
                else
                {
                    log.LogDebug("PartsRequestProcessor::WaitResponseAsync. Timeout");

                    // The loop throws on its first pass, so only the first in-flight task is
                    // reported, and that task is the one removed in finally. The
                    // HttpRequestException is attached as the inner exception.
                    foreach (var notFinishedTask in tasks)
                    {
                        task = notFinishedTask;
                        request = taskRequests[notFinishedTask.Id];
                        throw new AggregateException($"Wait timeout expired for task id: {notFinishedTask.Id}",
                            new HttpRequestException());
                    }
                }
            }
            catch (Exception ex)
            {
                // The innermost message is logged, but the subclass receives the original
                // exception together with the request it belongs to.
                Exception inner = ErrorsHelper.GetInnerMostExceptionOrSelf(ex);
                log.LogError("PartsRequestProcessor::WaitResponseAsync. Error message: " + inner.Message);
                await HandleExceptionAndThrowAsync(ex, request, cancellationToken);
            }
            finally
            {
                // Removing the finished or timed-out task keeps ProcessAsync from waiting on it
                // again, and its map entry is dropped too.
                tasks.Remove(task);
                taskRequests.Remove(task.Id);
            }
        }


        protected TimeSpan IncreaseTimeSpan(TimeSpan timeSpan)
        {
            // Adds one step and caps the sum at the maximum. For example, 30 s becomes 60 s with a
            // 30 s step, and 290 s becomes 300 s with a 300 s cap. The result is only returned,
            // not stored in currentTimeout.
            TimeSpan newTimeSpan = TimeSpan.FromMilliseconds(Math.Min(timeSpan.TotalMilliseconds + increaseTimeoutStep.TotalMilliseconds, maxAllowedTimeSpanPerRequest.TotalMilliseconds));

            log.LogInfo($"Increasing current timeout from {timeSpan} to {newTimeSpan}");

            return newTimeSpan;
        }

        protected async Task OnProgressAsync(TProgress progress, CancellationToken cancellationToken = default)
        {
            try
            {
                if (Progress != null)
                {
                    // Handlers run on the thread pool, and any exception from them or from
                    // cancellation is swallowed so progress reporting cannot fail a transfer.
                    await Task.Run(
                        () => Progress.Invoke(progress),
                        cancellationToken);
                }
            }
            catch (Exception)
            {
            }
        }

        protected virtual Task CreateStubFile(string filePath, long fileSize)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    log.LogInfo("Stub file " + filePath + " creation started...");
                    // An existing file of the expected size is reused as is, so a resumed transfer
                    // keeps its data. A size mismatch is an error.
                    if (!FileHelper.FileExists(filePath))
                    {
                        FileHelper.CreateEmptyFile(filePath, fileSize);
                        log.LogInfo("Stub file " + filePath + " creation finished");
                    }
                    else
                    {
                        long actualFileSize = FileHelper.GetFileSize(filePath);
                        if (actualFileSize != fileSize)
                        {
                            throw new Exception("File '" + filePath + "' already exists " +
                                $"and have size: {actualFileSize}. Current file size: {fileSize}");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure, including the size mismatch, is rethrown as
                    // FileCreationException carrying only the message.
                    throw new FileCreationException("Error while creating file stub. Path: " + filePath + " . Error message: " + e.Message);
                }
            });
        }

        protected void ClearRequestQueue()
        {
            lock (locker)
            {
                log.LogInfo("ClearRequestQueue :: Clearing requests queue");
                log.LogInfo($"{nameof(ClearRequestQueue)} :: Clearing requests queue :: Requests count: {requestsQueue.Count}." +
                    $"Tasks count: {tasks.Count}");
                requestsQueue.Clear();
                // Clearing the list only stops tracking the tasks; it does not cancel them.
                // taskRequests is left as is.
                tasks.Clear();
            }
        }

        protected long CalculateAlreadyTransferedPartsSize(List<int> alreadyDownloadedParts, int partsCount, long partSize, long lastPartSize)
        {
            return PartRequestProcessorHelper.CalculateAlreadyProcessedFileSize(
                alreadyDownloadedParts, partsCount, partSize, lastPartSize);
        }

        /// <summary>
        /// Writes the stream into the file starting at bytesRangeStart until the stream ends.
        /// bytesRangeEnd is used only in log text, so the stream must hold exactly the bytes of the
        /// range. The currentTimeout parameter hides the field of the same name.
        /// </summary>
        protected async Task CopyStreamToFile(Stream stream, TimeSpan currentTimeout, string filePath, long bytesRangeStart,
            long bytesRangeEnd, CancellationToken cancellationToken)
        {
            try
            {
                using (var fs = FileHelper.OpenReadWriteAccess(filePath))
                {
                    fs.Position = bytesRangeStart;

                    Task timeoutTask = null;
                    var timeoutTaskCTS = new CancellationTokenSource();

                    var copyingTask = Task.Factory.StartNew(() =>
                    {
                        int numBytesRead;
                        int bufferLength = 65536;
                        byte[] buffer = new byte[bufferLength];
                        // Copies in 64 KiB chunks until Read returns 0.
                        while ((numBytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            fs.Write(buffer, 0, numBytesRead);
                        }

                    }, cancellationToken);

                    timeoutTask = Task.Delay(currentTimeout, timeoutTaskCTS.Token);

                    string range = $"File path: {filePath}, {bytesRangeStart} - {bytesRangeEnd}";
                    log.LogInfo("File path: " + filePath + ", Start copying from stream. Range: " + range);

                    // A copying task that was cancelled before starting, or that faulted, also
                    // finishes first but is not RanToCompletion, so it lands in the failure branch
                    // with an IOException inner exception.
                    if ((await Task.WhenAny(copyingTask, timeoutTask)).Id == copyingTask.Id)
                    {

                        if (copyingTask.Status != TaskStatus.RanToCompletion)
                        {
                            log.LogInfo("File path: " + filePath + ", Copying task failed");
                            throw new
                              AggregateException($"PartsRequestProcessor::{nameof(CopyStreamToFile)}. File path: {filePath}, Copying task failed: {copyingTask.Id}. Error: {copyingTask.Exception?.Message}",
                              new IOException());
                        }
                        else
                        {
                            log.LogInfo("File path: " + filePath + ", Copying from stream was successfull. Range: " + range);
                            // Cancels the pending delay once the copy has succeeded.
                            timeoutTaskCTS.Cancel();
                            return;
                        }
                    }
                    else
                    {
                        log.LogInfo("File path: " + filePath + ", Copying from stream was timed out");
                        throw new AggregateException($"File path: {filePath}, Wait timeout expired for task id: {copyingTask.Id}",
                            new IOException());
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex.Message);
                throw;
            }
        }

        protected Task<FileStreamWithHashResult> GetFileStreamWithHash<T>(T request, string filePath,
            CancellationToken cancellationToken) where T : BaseUploadPartRequest
        {
            PartRequestProcessorManager partRequestProcessormanager = new PartRequestProcessorManager(log);
            return Task.Factory.StartNew(() =>
            {
                FileStreamWithHashResult result = new FileStreamWithHashResult();

                using (FileStream fs = FileHelper.OpenRead(filePath))
                {
                    fs.Position = request.RangeBytesStart;

                    // The whole part is read into one array sized by GetRangeSize, hashed with MD5
                    // and wrapped in a MemoryStream. Memory use therefore grows with the part
                    // size.
                    byte[] chunkData = new byte[partRequestProcessormanager.GetRangeSize(request.RangeBytesStart,
                                                                                         request.RangeBytesEnd)];
                    fs.Read(chunkData, 0, chunkData.Length);

                    string md5Hash = HashHelper.CalculateMd5(chunkData);
                    result.MD5Hash = md5Hash;
                    result.Data = new MemoryStream(chunkData);

                    return result;
                }
            }, cancellationToken);
        }
    }
}
