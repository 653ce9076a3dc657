/*
 * Base class for cloud-specific uploaders that batch upload requests and send them from a
 * background timer. EnqueueReplicationItems adds requests to a locked queue; after Start a
 * one-shot timer fires every second, takes all queued requests, groups them by JobMetaInfo and
 * makes one blocking call to the low-level uploader per group, choosing between a fresh and a
 * continued upload. Progress events go to the subclass handler during each batch, and the subclass
 * owns how outputQueue is filled and reported through the abstract progress methods. Stop only
 * sets a flag that the next pass reads before disarming the timer.
 */
using System;
using System.Collections.Generic;
using Common.Models;
using System.Collections.Concurrent;
using System.Linq;
using Common.EventArgs;
using Common.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;
using DataAccessLayer.Entities;

namespace ReplicatorCommon.Generic
{
    /// <summary>
    /// Generalized replication items uploader;
    /// </summary>
    public abstract class GenericReplicationItemsUploader : IReplicationItemsUploader
    {
        /// <summary>
        /// Static, so all uploader instances share one lock; it is a separate object from the
        /// downloader base's lock.
        /// </summary>
        protected static object queueLocker = new object();
        protected readonly TimeSpan processQueueTimePeriod = TimeSpan.FromSeconds(1);

        protected ILog logger;
        protected IUploaderLowLevel uploader;
        protected Queue<ReplicationItemUploadRequest> inputQueue;
        /// <summary>
        /// Keyed by string, with a list of responses per key; reading and filling it is left to
        /// subclasses.
        /// </summary>
        protected ConcurrentDictionary<string, List<BaseReplicationItemUploadResponse>> outputQueue;

        private Timer timer;

        private bool shouldStop;

        public abstract UploadAdditionCheckResult CanUploadRequestBeAdded(ReplicationItemUploadRequest request, out string error,CancellationToken token);

        public abstract Dictionary<string, BaseReplicationItemUploadResponse> GetReplicationItemsProgress();

        public abstract Dictionary<string, List<BaseReplicationItemUploadResponse>> GetAllReplicationItemsProgresses();

        public abstract void ChangeAccessTier(IList<ReplicationItemChangeTierRequest> items, string tierName);

        protected abstract void UploadProgressChangedHandler(ReplicationItemUploadEventArgs p);

        protected abstract void UploadExceptionFilter(IEnumerable<ReplicationItemUploadRequest> requests, ReplicationItemUploadRequest request, Exception e);

        protected abstract bool CheckIfContinueUploadNeeded(List<ReplicationItemUploadRequest> request);

        protected abstract List<UploadAdditionalParameters> GetUploadAdditionalParameters(List<ReplicationItemUploadRequest> uploadRequests);

        protected abstract void LogError(Exception e);

        /// <summary>
        /// Resolves the low-level uploader registered under replicatorName; the timer starts
        /// disarmed until Start is called.
        /// </summary>
        protected GenericReplicationItemsUploader(ICloudReplicatorResolver resolver, ILog logger, string replicatorName)
        {
            this.uploader = resolver.GetServiceByName<IUploaderLowLevel>(replicatorName);
            this.logger = logger;
            this.inputQueue = new Queue<ReplicationItemUploadRequest>();
            this.outputQueue = new ConcurrentDictionary<string, List<BaseReplicationItemUploadResponse>>();
            this.timer = new Timer(ProcessInputQueue, null, -1, -1);
        }

        /// <summary>
        /// Starts Uploader;
        /// </summary>
        public void Start()
        {
            // The flag is cleared before arming, so a restart is not cancelled by the earlier
            // Stop.
            Volatile.Write(ref this.shouldStop, false);
            this.timer.Change(this.processQueueTimePeriod, Timeout.InfiniteTimeSpan);
            logger.LogInfo(GetType().Name + "::STARTED");
        }

        /// <summary>
        /// Stops Uploader. Stopping the Uploader doen't affect upload job.
        /// </summary>
        public void Stop()
        {
            // Does not cancel running uploads; the timer is disarmed at the end of the next pass.
            Volatile.Write(ref this.shouldStop, true);
            logger.LogInfo(GetType().Name + "::STOPPED");
        }

        /// <summary>
        /// Enqueues ReplicationItems for uploading
        /// </summary>
        /// <param name="items"></param>
        public void EnqueueReplicationItems(IList<ReplicationItemUploadRequest> items)
        {
            // The whole list is added under one lock, so a queue pass takes either all of these
            // items or none of them.
            lock(queueLocker)
            {
                foreach (var customFile in items)
                {
                    this.inputQueue.Enqueue(customFile);
                    this.logger.LogInfo(string.Format("{0}:: Uplaod job id: {1}, part size: {2}, ", 
                        "EnqueueReplicationItems",
                        customFile.JobMetaInfo,
                        customFile.PartSize)
                        + " upload ID: " + customFile.UploadId 
                        + ", item with filePath '" + customFile.FilePath
                        + "' was enqueued.");
                }
            }


            // Logged after the lock is released; items.Count is the number of requests just added.
            this.logger.LogInfo(string.Format("{0}::{1} - {2} items enqueued", this.GetType().Name, "EnqueueReplicationItems", items.Count));
        }

        protected void LogTaskCancelled(OperationCanceledException oce)
        {
            logger.LogError("Uploader:Task canceled exception occured. Error message: " + oce.Message);
            if (oce.InnerException != null)
            {
                logger.LogError("Inner exception. ");
            }
        }

        private void ProcessInputQueue(Object state)
        {
            var requests = new List<ReplicationItemUploadRequest>();

            try
            {
                // The emptiness check and the drain both run under the lock, so no item can be
                // added between them and lost.
                lock (queueLocker)
                {
                    if (this.inputQueue.Any())
                    {
                        requests = this.inputQueue.ToList();
                        this.inputQueue.Clear();
                    }
                }

                if (requests.Any())
                {
                    // Runs outside the lock so callers can keep enqueuing while a batch uploads.
                    this.Upload(requests);
                }

                // Checked only after the batch, so Stop during an upload takes effect when that
                // upload returns.
                if (Volatile.Read(ref this.shouldStop))
                {
                    this.timer.Change(-1, -1);
                    return;
                }

                // Re-armed as a one-shot only after the pass ends, which keeps passes from
                // overlapping.
                this.timer.Change(this.processQueueTimePeriod, Timeout.InfiniteTimeSpan);
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        private void Upload(IEnumerable<ReplicationItemUploadRequest> requests)
        {
            ReplicationItemUploadRequest currentRequest = null;
            var successfullyUploaded = new List<ReplicationItemUploadRequest>();
            try
            {
                logger.LogInfo(GetType().Name + "::Upload - started...");
                // Attached only for this batch and removed in finally, so each pass leaves at most
                // one subscription.
                this.uploader.OnUploadProgressChanged += this.UploadProgressChangedHandler;
                var grouppedParts = requests.GroupBy(s => s.JobMetaInfo).ToList();
                if (grouppedParts.Any())
                {
                    foreach (var group in grouppedParts)
                    {
                        // The first request of each group supplies authentication and the
                        // cancellation token for all parts of that job.
                        currentRequest = group.First();
                        var group2 = group.ToList();
                        successfullyUploaded.AddRange(group.Select(s => s));
                        var uploadAdditionalParameters = GetUploadAdditionalParameters(group2);

                        // The subclass decides from the group's requests whether to resume an
                        // upload already in progress or start a new one.
                        if (CheckIfContinueUploadNeeded(group2))
                        {
                            uploader.ContinueUploadAsync(
                                    currentRequest.AuthenticationSettings,
                                    uploadAdditionalParameters,
                                    currentRequest.CancellationToken)
                                .Wait(currentRequest.CancellationToken);
                        }
                        else
                        {
                            uploader.UploadAsync(
                                    currentRequest.AuthenticationSettings,
                                    uploadAdditionalParameters,
                                    currentRequest.CancellationToken)
                                .Wait(currentRequest.CancellationToken);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Groups after the failing one are not tried in this batch; the subclass receives
                // every request of the batch plus the one whose group failed.
                UploadExceptionFilter(requests, currentRequest, e);
            }
            finally
            {
                uploader.OnUploadProgressChanged -= this.UploadProgressChangedHandler;
            }
        }
    }
}
