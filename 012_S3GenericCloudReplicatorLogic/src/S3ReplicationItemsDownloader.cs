/*
 * Runs queued cloud downloads on a one-shot timer and hands their progress back in batches.
 * Callers add requests with EnqueueReplicationItems. While started, ProcessInputQueue takes
 * everything queued about once a second and passes it to Download, which groups the requests by
 * job metadata and starts or resumes each group through the S3 operations service. Progress events
 * from that service become response objects in outputQueue, and GetReplicationItemsProgress drains
 * them grouped by file path. One lock guards both queues, and nothing is processed until Start is
 * called.
 */
using Common.EventArgs;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace S3GenericCloudReplicatorLogic
{
    public abstract class S3ReplicationItemsDownloader
        <TDownloadProgress, TAuthModel, TAuthModelShort, TAuthSnapshotSettings>
        : IReplicationItemsDownloader
            where TDownloadProgress : S3DownloadProgress, new()
            where TAuthModel : S3AuthModelBase, new()
            where TAuthModelShort : S3AuthModelShortBase, new()
            where TAuthSnapshotSettings : S3AuthSnapshotSettings
    {
        /// <summary>
        /// Delay between the end of one queue pass and the start of the next; the timer is always
        /// given an infinite period, so it fires once per arming.
        /// </summary>
        protected readonly TimeSpan processQueueTimePeriod = TimeSpan.FromSeconds(1);
        protected ILog logger;
        protected IS3Operations downloader;

        protected Queue<ReplicationItemDownloadRequest> inputQueue;
        /// <summary>
        /// Static, so it is shared by every instance of the same closed generic type; it guards
        /// both inputQueue and outputQueue.
        /// </summary>
        protected static object queueLocker = new object();
        protected Queue<BaseReplicationItemDownloadResponse> outputQueue;
        protected Timer timer;
        /// <summary>
        /// Accessed through Volatile because the timer callback reads it on a thread-pool thread
        /// while Start and Stop write it from other threads.
        /// </summary>
        protected bool shouldStop = false;

        protected string DownloaderTypeName;
        
        protected abstract string GetDownloaderTypeName();
        protected abstract void HandleDownloadException(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest request, Exception e, int maxRetryCountForFileDeleting, int delayBetweenRetriesSec);
        protected abstract void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage);
        protected abstract void LogError(Exception e);

        protected S3ReplicationItemsDownloader(ICloudReplicatorResolver resolver, ILog logger, string replicatorName)
        {
            this.logger = logger;
            timer = new Timer(ProcessInputQueue, null, Timeout.Infinite, Timeout.Infinite);
            inputQueue = new Queue<ReplicationItemDownloadRequest>();
            outputQueue = new Queue<BaseReplicationItemDownloadResponse>();
            // GetDownloaderTypeName runs before the subclass constructor body, so it must return
            // its name without using subclass state.
            DownloaderTypeName = GetDownloaderTypeName();
        }

        #region IReplicationItemsDownloader implementation

        public void Start()
        {
            // Cleared first so the check at the end of each pass rearms the timer instead of
            // disarming it.
            Volatile.Write(ref shouldStop, false);
            timer.Change(processQueueTimePeriod, Timeout.InfiniteTimeSpan);
            logger.LogInfo(DownloaderTypeName + "::STARTED.");
        }

        public void Stop()
        {
            // Does not interrupt a running Download; the next pass to reach the end of
            // ProcessInputQueue, which may still download queued requests, leaves the timer
            // disarmed.
            Volatile.Write(ref shouldStop, true);
            logger.LogInfo(DownloaderTypeName + "::STOPPED.");
        }

        public void EnqueueReplicationItems(IList<ReplicationItemDownloadRequest> items)
        {
            lock (queueLocker)
            {
                foreach (var r in items)
                {
                    inputQueue.Enqueue(r);
                    logger.LogInfo("EnqueueReplicationItems::" + $"item with filePath '{r.OriginalFilePath}' was enqueued.");
                }
            }
        }

        /// <summary>
        /// Produces one entry per request, in request order, copying job metadata, path,
        /// already-downloaded part numbers and part size.
        /// </summary>
        protected virtual List<DownloadAdditionalParameters> GetDownloadAdditionalParameters(List<ReplicationItemDownloadRequest> downloadRequests)
        {
            List<DownloadAdditionalParameters> downloadAdditionalParams = new List<DownloadAdditionalParameters>();
            foreach (var group in downloadRequests)
            {
                downloadAdditionalParams.Add(new DownloadAdditionalParameters
                {
                    JobMetaInfo = group.JobMetaInfo,
                    FilePath = group.OriginalFilePath,
                    DownloadedPartsNumbers = group.DownloadedPartsNumbers,
                    PartSize = group.PartSize
                });
            }
            return downloadAdditionalParams;
        }

        public virtual DownloadAdditionCheckResult CanDownloadRequestBeAdded(IEnumerable<ReplicationItemDownloadRequest> items)
        {
            // Blocks on the async check; each request's AuthenticationSettings must be a
            // TAuthModel or the cast throws.
            var result = downloader.AllItemsRestoredAsync(items.Select(i => new ItemRestoredToS3Model()
            {
                AuthenticationSettings = (TAuthModel)i.AuthenticationSettings,
                FilePath = i.OriginalFilePath,
                CancellationToken = i.CancellationToken
            })).Result;
            return new DownloadAdditionCheckResult()
            {
                // 0 lets the download start; any other code holds it back.
                Code = result ? 0 : 1,
            };
        }
        /// <summary>
        /// Drains outputQueue under the lock and groups the responses by file path in arrival
        /// order; e.g. responses for a, b, a give {a: [first, third], b: [second]}. Each response
        /// is returned once, and an empty queue gives an empty dictionary.
        /// </summary>
        public virtual Dictionary<string, List<BaseReplicationItemDownloadResponse>> GetReplicationItemsProgress()
        {
            var progressItems = new Dictionary<string, List<BaseReplicationItemDownloadResponse>>();
            lock (queueLocker)
            {
                foreach (var r in outputQueue)
                {
                    if (progressItems.ContainsKey(r.Filepath))
                    {
                        progressItems[r.Filepath].Add(r);
                    }
                    else
                    {
                        progressItems[r.Filepath] = new List<BaseReplicationItemDownloadResponse>() { r };
                    }
                }
                outputQueue.Clear();
            }
            return progressItems;
        }

        public virtual IList<ReplicationItem> GetReplicationItemsInfoForRecoveryDownload(AuthModelBase credentials, IEnumerable<string> filePaths, CancellationToken cancellationToken)
        {
            try
            {
                // Reading Result below blocks, and a failed listing surfaces as an
                // AggregateException, which is what LogError receives; the bare throw rethrows it
                // with its stack intact.
                var cloudReplicationItems = downloader.GetListOfFilesInCloudWithGivenFilePathsAsync((TAuthModel)credentials, filePaths, cancellationToken);

                // Convertation of list of CloudReplicationItem to list of ReplicationItem
                var replicationItems = cloudReplicationItems.Result.Select(ConvertToCloudReplicationItemToReplicationItem).ToList();
                return replicationItems;
            }
            catch (System.Exception e)
            {
                LogError(e);
                throw;
            }
        }

        public virtual IList<ReplicationItem> GetReplicationItemsInfoForOrdinaryDownload(AuthModelBase credentials, Snapshot snapshot, CancellationToken cancellationToken)
        {
            return GetReplicationItemsInfoForRecoveryDownload(credentials, snapshot.ReplicationItems.Select(ri => ri.Path).ToList(), cancellationToken);
        }

        #endregion
        #region Private

        /// <summary>
        /// Runs on whatever thread raises the service's progress event, and the argument must be a
        /// TDownloadProgress or the cast throws. Only the enqueue is locked; the logging happens
        /// after the lock is released.
        /// </summary>
        protected virtual void DownloadProgressChangedHandler(System.EventArgs p)
        {
            TDownloadProgress casted = (TDownloadProgress)p;
            lock (queueLocker)
            {
                var downloadProgressItem = new BaseReplicationItemDownloadResponse
                {
                    PartNumber = casted.PartNumber,
                    PartSize = casted.PartSize,
                    RangeStart = casted.RangeStart,
                    RangeLength = casted.RangeSize,
                    ProgressPercent = casted.ProgressPercent,
                    Filepath = casted.Path,
                    DownloadProgressState = (int)casted.DownloadProgressState,
                    IsCancelled = casted.IsCancelled,
                    IsError = casted.IsError,
                    ErrorMessage = casted.ErrorMessage,
                    JobMetaInfo = casted.JobMetaInfo
                };

                outputQueue.Enqueue(downloadProgressItem);
            }

            logger.LogInfo(string.Format("{0}::Download. Item with path '{1}' and progress {2} was enqueued.", DownloaderTypeName, casted.Path, casted.ProgressPercent));
        }

        protected virtual void Download(IEnumerable<ReplicationItemDownloadRequest> requests)
        {
            ReplicationItemDownloadRequest item = null;
            int maxRetryCountForFileDeleting = 10;
            int delayBetweenRetriesSec = 5;

            try
            {
                // Subscribed on each call and removed in finally, so repeated passes never stack
                // handlers that would report the same progress twice.
                downloader.OnDownloadProgressChanged += DownloadProgressChangedHandler;

                // Requests that share job metadata are downloaded in one service call that uses
                // the first request's credentials and cancellation token for the whole group.
                var groupedByJobMeta = requests.GroupBy(s => s.JobMetaInfo).ToList();

                if (groupedByJobMeta.Any())
                {
                    foreach (var group in groupedByJobMeta)
                    {
                        // item tracks the group in progress, so on failure HandleDownloadException
                        // gets the first request of the failing group, or null if the failure came
                        // before any group started.
                        item = group.First();

                        var downloadAdditionalParams = GetDownloadAdditionalParameters(group.ToList());

                        // continue cancelled downloads as non cancelled
                        if (downloadAdditionalParams.Any(s => s.DownloadedPartsNumbers.Any()))
                        {
                            // If even one request in the group has downloaded parts, the whole
                            // group is resumed rather than started afresh.
                            downloader.ContinueDownloadAsync(item.AuthenticationSettings, downloadAdditionalParams, item.CancellationToken).Wait(item.CancellationToken);
                        }
                        else
                        {
                            downloader.DownloadAsync(item.AuthenticationSettings, downloadAdditionalParams, item.CancellationToken).Wait(item.CancellationToken);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // One failing group ends the pass, so later groups are not attempted, and every
                // request of the pass goes to the subclass handler. Waiting with a cancelled token
                // surfaces here as OperationCanceledException.
                HandleDownloadException(requests, item, e, maxRetryCountForFileDeleting, delayBetweenRetriesSec);
            }
            finally
            {
                downloader.OnDownloadProgressChanged -= DownloadProgressChangedHandler;
            }
        }

        protected void LogTaskCancelled(System.OperationCanceledException oce)
        {
            logger.LogError("Downloader:Task canceled exception occured. Error message: " + oce.Message);
            if (oce.InnerException != null)
            {
                logger.LogError("Inner exception. Message: " + oce.InnerException.Message);
            }
        }
        #endregion

        #region Timer


        /// <summary>
        /// The timer is rearmed only at the end of a pass, so passes never overlap, even when a
        /// download outlasts the one-second delay.
        /// </summary>
        private void ProcessInputQueue(object state)
        {
            if (inputQueue.Any())
            {
                List<ReplicationItemDownloadRequest> requests = new List<ReplicationItemDownloadRequest>();
                lock (queueLocker)
                {
                    // Copied and cleared under the lock, while Download runs outside it, so
                    // callers can keep enqueuing during a long download.
                    requests = inputQueue.ToList();
                    inputQueue.Clear();
                }

                Download(requests);
            }

            if (Volatile.Read(ref shouldStop))
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            else
            {
                timer.Change(processQueueTimePeriod, Timeout.InfiniteTimeSpan);
            }
        }

        #endregion

        #region PrivateMethods

        private ReplicationItem ConvertToCloudReplicationItemToReplicationItem(BaseCloudReplicationItemInfo cloudReplicationItem)
        {
            // Items from the listing get Id 0 and the Cloud location; only path and size come from
            // the cloud data.
            return new ReplicationItem() {
                Id = 0,
                Location = ReplicationItemLocationEnum.Cloud,
                Path = cloudReplicationItem.FilePath,
                Size = cloudReplicationItem.Size
            };
        }
        #endregion

        /// <summary>
        /// Builds a full auth model with the keys from the short credentials and the bucket,
        /// region, signature version and service URL from the snapshot's settings; either cast
        /// throws if its object is of another type.
        /// </summary>
        private TAuthModel ConvertAWSAuthModelShortToAwsAuthModel(AuthModelBase credentials, Snapshot snapshot)
        {
            var authModelShort = (TAuthModelShort)credentials;

            var awsAuthModel = new TAuthModel()
            {
                AccessKey = authModelShort.AccessKey,
                SecretKey = authModelShort.SecretKey,
                Bucket = ((TAuthSnapshotSettings)snapshot.SnapshotSettings).BucketName,
                LoginRegion = ((TAuthSnapshotSettings)snapshot.SnapshotSettings).LoginRegion,
                SignatureVersion = ((TAuthSnapshotSettings)snapshot.SnapshotSettings).SignatureVersion,
                ServiceUrl = ((TAuthSnapshotSettings)snapshot.SnapshotSettings).ServiceURL
            };

            return awsAuthModel;
        }
    }
}
