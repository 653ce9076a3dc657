/*
 * Base class for cloud-specific downloaders that batch download requests and run them in the
 * background. Callers add requests with EnqueueReplicationItems; after Start, a one-shot timer
 * fires every second, drains the input queue, groups the requests by JobMetaInfo and makes one
 * blocking call to the low-level downloader per group. Progress events from the low-level
 * downloader go to the subclass handler, and responses buffered in outputQueue are handed out and
 * removed by GetReplicationItemsProgress. Both queues are guarded by a single static lock.
 * Subclasses supply error handling, progress handling and the per-group download parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Interfaces;
using DataAccessLayer.Entities;
using Common.Models;
using Common.EventArgs;
using ReplicatorCommon.Interfaces;

namespace ReplicatorCommon.Generic
{
    public abstract class GenericReplicationItemsDownloader : IReplicationItemsDownloader
    {
        /// <summary>
        /// Static, so one lock object is shared by every instance of every derived downloader, not
        /// one per instance.
        /// </summary>
        protected static object queueLocker = new object();
        /// <summary>
        /// Delay between the end of one queue pass and the start of the next; the timer is re-armed
        /// each time rather than running periodically.
        /// </summary>
        protected readonly TimeSpan processQueueTimePeriod = TimeSpan.FromSeconds(1);

        protected ILog logger;
        protected IDownloaderLowLevel downloader;
        protected IBrowserLowLevel browser;
        protected Queue<ReplicationItemDownloadRequest> inputQueue;
        protected Queue<BaseReplicationItemDownloadResponse> outputQueue;

        protected Timer timer;

        /// <summary>
        /// Read and written through Volatile because Stop runs on a caller thread while the timer
        /// callback reads it on a thread-pool thread.
        /// </summary>
        protected bool shouldStop;

        public abstract DownloadAdditionCheckResult CanDownloadRequestBeAdded(IEnumerable<ReplicationItemDownloadRequest> items);

        protected abstract void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage);

        protected abstract void DownloadProgressChangedHandler(ReplicationItemDownloadEventArgs p);

        protected abstract void CloudSpecificExceptionFilter(Exception e);

        protected abstract void DownloadExceptionFilter(
            IEnumerable<ReplicationItemDownloadRequest> requests,
            ReplicationItemDownloadRequest currentRequest,
            Exception e);

        protected abstract List<DownloadAdditionalParameters> GetDownloadAdditionalParameters(List<ReplicationItemDownloadRequest> downloadRequests);

        /// <summary>
        /// Looks up the low-level downloader and browser registered under replicatorName, so both
        /// must exist for that name. The timer is created disarmed (due time and period -1) and
        /// nothing runs until Start.
        /// </summary>
        public GenericReplicationItemsDownloader(ICloudReplicatorResolver resolver, ILog logger, string replicatorName)
        {
            this.logger = logger;
            this.downloader = resolver.GetServiceByName<IDownloaderLowLevel>(replicatorName);
            this.browser = resolver.GetServiceByName<IBrowserLowLevel>(replicatorName);
            this.timer = new Timer(ProcessInputQueue, null, -1, -1);
            this.inputQueue = new Queue<ReplicationItemDownloadRequest>();
            this.outputQueue = new Queue<BaseReplicationItemDownloadResponse>();
        }

        /// <summary>
        /// Starts Downloader;
        /// </summary>
        public void Start()
        {
            // Clear the stop flag before arming the timer, otherwise the first pass could see an
            // old true value and disarm itself at once.
            Volatile.Write(ref this.shouldStop, false);
            // One-shot schedule: fires once after one second; ProcessInputQueue re-arms it at its
            // end, so passes never overlap.
            this.timer.Change(this.processQueueTimePeriod, Timeout.InfiniteTimeSpan);
            logger.LogInfo(GetType().Name + "::STARTED");
        }

        /// <summary>
        /// Stops Downloader. Stopping the Downloader doen't affect download job.
        /// </summary>
        public void Stop()
        {
            // Only sets the flag: a pass already running finishes its downloads, and the timer is
            // disarmed at the end of the next pass instead of being stopped here.
            Volatile.Write(ref this.shouldStop, true);
            logger.LogInfo(GetType().Name + "::STOPPED");
        }

        /// <summary>
        /// Enqueues ReplicationItems for downloading
        /// </summary>
        /// <param name="items"></param>
        public void EnqueueReplicationItems(IList<ReplicationItemDownloadRequest> items)
        {
         
            // Holding the lock for the whole loop keeps a batch from being split between two queue
            // passes.
            lock (queueLocker)
            {
                foreach (var customFile in items)
                {
                    this.inputQueue.Enqueue(customFile);
                    this.logger.LogInfo("EnqueueReplicationItems:: Download job id: " + customFile.JobMetaInfo + "," +
                                        string.Format(" part size: {0}, ", customFile.PartSize) +
                                        "item with filePath '" + customFile.OriginalFilePath + "' was enqueued.");
                }
            }
        }

        /// <summary>
        /// Returns Dictionary;
        /// Key - Filepath;
        /// Value - list of responses received;
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<BaseReplicationItemDownloadResponse>> GetReplicationItemsProgress()
        {
            // Groups buffered responses by file path in queue order and clears the buffer, so each
            // response is returned exactly once. Example: responses r1 for a.txt, r2 for b.txt, r3
            // for a.txt give {a.txt: [r1, r3], b.txt: [r2]}, and a second call right after returns
            // an empty dictionary.
            var result = new Dictionary<string, List<BaseReplicationItemDownloadResponse>>();
            lock (queueLocker)
            {
                foreach (var item in this.outputQueue)
                {
                    if (result.ContainsKey(item.Filepath))
                    {
                        result[item.Filepath].Add(item);
                    }
                    else
                    {
                        result[item.Filepath] = new List<BaseReplicationItemDownloadResponse> { item };
                    }
                }

                this.outputQueue.Clear();
            }

            return result;
        }
        
        public IList<ReplicationItem> GetReplicationItemsInfoForRecoveryDownload(AuthModelBase credentials, IEnumerable<string> filePaths, CancellationToken cancellationToken)
        {
            try
            {
                // Blocks on .Result, so a failure in the async call arrives wrapped in an
                // AggregateException; each cloud item is mapped back to whichever requested path
                // has a matching file name.
                return this.browser.GetListOfFilesInCloudWithGivenFilePathsAsync(credentials, filePaths,cancellationToken).Result
                    .Select(cr => ConvertToCloudReplicationItemToReplicationItem(cr, filePaths)).ToList();
            }
            catch (Exception e)
            {
                logger.LogError("GetReplicationItemsInfoForRecoveryDownload method failed");
                // Lets the subclass act on the error, and it may throw its own exception; if it
                // returns, the original exception is rethrown with its stack kept by throw;.
                CloudSpecificExceptionFilter(e);
                throw;
            }
        }

        public virtual IList<ReplicationItem> GetReplicationItemsInfoForOrdinaryDownload(AuthModelBase credentials, Snapshot snapshot, CancellationToken cancellationToken)
        {
            IEnumerable<string> filePaths;
            try
            {
                // The requested paths come from the snapshot's own replication items; the query is
                // lazy and is enumerated again for every cloud item during conversion.
                filePaths = snapshot.ReplicationItems.Select(s => s.Path);
                return this.browser.GetListOfFilesInCloudWithGivenFilePathsAsync(credentials, filePaths, cancellationToken).Result
                    .Select(cr => ConvertToCloudReplicationItemToReplicationItem(cr, filePaths)).ToList();
            }
            catch (Exception e)
            {
                logger.LogError("GetReplicationItemsInfoForOrdinaryDownload method failed");
                CloudSpecificExceptionFilter(e);
                throw;
            }
        }

        protected void LogTaskCancelled(OperationCanceledException oce)
        {
            logger.LogError("GenericReplicationItemsDownloader::Task canceled exception occured. Error message: " + oce.Message);
            if (oce.InnerException != null)
            {
                logger.LogError("Inner exception. Message: " + oce.InnerException.Message);
            }
        }

        /// <summary>
        /// Builds an item that has no database id yet (Id 0) and is marked as located in the cloud.
        /// The path is the first requested path whose FileHelper.GetFileName value equals the cloud
        /// KeyName ignoring case; if two paths share that value the earlier wins, and if none
        /// matches First throws InvalidOperationException.
        /// </summary>
        protected virtual ReplicationItem ConvertToCloudReplicationItemToReplicationItem(BaseCloudReplicationItemInfo cloudReplicationItem, IEnumerable<string> filePaths)
        {
            var replicationItem = new ReplicationItem
            {
                Id = 0,
                Location = ReplicationItemLocationEnum.Cloud,
                Size = cloudReplicationItem.Size
            };
            var path = filePaths.First(f => string.Compare(
                FileHelper.GetFileName(f), 
                cloudReplicationItem.KeyName, 
                StringComparison.OrdinalIgnoreCase) == 0);
            replicationItem.Path = path;

            return replicationItem;
        }

        private void Download(IEnumerable<ReplicationItemDownloadRequest> requests)
        {
           
            ReplicationItemDownloadRequest currentRequest = null;
            
            try
            {
                // Subscribed only for this batch and removed in finally, so repeated passes do not
                // stack handlers on the shared low-level downloader.
                this.downloader.OnDownloadProgressChanged += DownloadProgressChangedHandler;
                // One low-level call per job: requests with the same JobMetaInfo go to the
                // downloader together.
                var grouppedParts = requests.GroupBy(s => s.JobMetaInfo).ToList();
                
                if (grouppedParts.Any())
                {
                    foreach (var group in grouppedParts)
                    {
                        // The first request of the group supplies authentication and the
                        // cancellation token for the whole group, and is what the exception filter
                        // receives if this group fails.
                        currentRequest = group.First();
                        var downloadAdditionalParameters = GetDownloadAdditionalParameters(group.ToList());
                        // If any part already has downloaded part numbers, the group resumes
                        // through ContinueDownloadAsync; otherwise it starts fresh with
                        // DownloadAsync.
                        if (downloadAdditionalParameters.Any(s => s.DownloadedPartsNumbers.Any()))
                        {
                            downloader.ContinueDownloadAsync(
                                    currentRequest.AuthenticationSettings,
                                    downloadAdditionalParameters,
                                    currentRequest.CancellationToken)
                                .Wait(currentRequest.CancellationToken);
                        }
                        else
                        {
                            downloader.DownloadAsync(
                                    currentRequest.AuthenticationSettings,
                                    downloadAdditionalParameters,
                                    currentRequest.CancellationToken)
                                .Wait(currentRequest.CancellationToken);
                        }
                      
                    }
                }
            }
            catch (Exception e)
            {
                // On the first failure the remaining groups of this batch are not attempted; the
                // subclass gets every request of the batch plus the one whose group failed.
                DownloadExceptionFilter(requests, currentRequest, e);
            }
            finally
            {
                downloader.OnDownloadProgressChanged -= DownloadProgressChangedHandler;
            }
        }

        private void ProcessInputQueue(Object state)
        {
            // Quick check without the lock; the real copy and clear happen under the lock, and an
            // item added in between is simply picked up on the next pass.
            if (this.inputQueue.Any())
            {
                List<ReplicationItemDownloadRequest> requests = new List<ReplicationItemDownloadRequest>();
                lock (queueLocker)
                {
                    requests = this.inputQueue.ToList();
                    this.inputQueue.Clear();
                }

                Download(requests);
            }

            // Checked after the batch, so Stop during a download takes effect once that download
            // returns.
            if (Volatile.Read(ref this.shouldStop))
            {
                // Disarms the timer; a later Start re-arms it.
                this.timer.Change(-1, -1);
                return;
            }

            this.timer.Change(processQueueTimePeriod, Timeout.InfiniteTimeSpan);
        }
    }
}
