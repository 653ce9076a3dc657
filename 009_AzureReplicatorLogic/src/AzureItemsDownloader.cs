/*
 * Downloads Azure items through the shared IAzureStorageOperations service and turns its progress
 * events into responses in the base class's outputQueue. Before a batch is added,
 * CanDownloadRequestBeAdded asks the service whether all items have been restored from archive.
 * Ordinary downloads may first rebuild the credentials from the snapshot's saved settings. Each
 * progress or failure event goes through DownloadProgressChangedHandler, which enqueues one
 * response under queueLocker. DownloadExceptionFilter turns cancellation into cancelled events for
 * all requests and deletes their local files; it turns other errors into an error event for the
 * current request.
 */
using Common;
using Common.EventArgs;
using Common.Exceptions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Azure;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CloudInteractionManager.AzureInteraction;
using CloudInteractionManager.AzureInteraction.Interfaces;
using CloudInteractionManager.AzureInteraction.Exceptions;
using CloudInteractionManager;

namespace AzureReplicatorLogic
{
    /// <summary>
    /// Class for downloading items from cloud to this machine.
    /// Downloading is so that many files could be downloaded simultaneously, so number of progress messages can be greater, then number of items to download.
    /// After downloading file parts need to combine them into single item.
    /// </summary>
    public class AzureItemsDownloader : GenericReplicationItemsDownloader
    {
        /// <summary>
        /// Storage service resolved by the name "AzureReplicator"; in this class only
        /// CanDownloadRequestBeAdded uses it.
        /// </summary>
        private IAzureStorageOperations azureStorageOperations;

        public AzureItemsDownloader(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger, "AzureReplicator")
        {
            azureStorageOperations = resolver.GetServiceByName<IAzureStorageOperations>("AzureReplicator");
        }

        /// <summary>
        /// Check if specified download request can be added. It can't be added, if not all items have been restored from archive.
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public override DownloadAdditionCheckResult CanDownloadRequestBeAdded(IEnumerable<ReplicationItemDownloadRequest> items)
        {
            // Blocks on the async check through Result, so a failure there surfaces as an
            // AggregateException. Each request's AuthenticationSettings is cast directly, so a
            // non-Azure model throws InvalidCastException.
            var isNotInRestoringState = azureStorageOperations.AllItemsRestoredAsync(items.Select(item => new ItemMovedFromArchiceModel()
                {
                    AzureAuthModel = (AzureAuthModel)item.AuthenticationSettings,
                    FilePath = item.OriginalFilePath,
                    CancellationToken = item.CancellationToken
                })).Result;

            // true maps to Ok and false to Restoring; no other code is produced here.
            var result = new DownloadAdditionCheckResult()
            {
                Code = isNotInRestoringState
                    ? (int)DownloadRequestCheckResult.Ok
                    : (int)DownloadRequestCheckResult.Restoring
            };

            return result;
        }

        /// <summary>
        /// Overwrites container and accountname with snapshot data.
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="snapshot"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override IList<ReplicationItem> GetReplicationItemsInfoForOrdinaryDownload(AuthModelBase credentials, Snapshot snapshot, CancellationToken cancellationToken)
        {
            if (!(credentials is AzureAuthModel))
            {
                throw new ArgumentException(string.Format("Incorrect credentials type. Expected: {0}. ", typeof(AzureAuthModel)) + "Actual: " + credentials.GetType().Name);
            }

            var azureCredentials = credentials as AzureAuthModel;
            var snapshotSettings = snapshot.SnapshotSettings as AzureAuthSnapshotSettings;

            // The caller's credentials are replaced in two cases: the container, account name or
            // login region is empty, or the account key differs from the one saved with the
            // snapshot. Example: a caller with every field filled but a new key still gets the
            // snapshot's account, container and region, paired with the caller's new key.
            if (string.IsNullOrEmpty(azureCredentials.ContainerName)
                || string.IsNullOrEmpty(azureCredentials.AccountName)
                || snapshotSettings.AccountKey != azureCredentials.AccountKey
                || string.IsNullOrEmpty(azureCredentials.LoginRegion))
            {
                // DaysFromHotToCool and DaysFromCoolToArchive are read with Value, so a snapshot
                // holding null for either throws InvalidOperationException here.
                azureCredentials = new AzureAuthModel()
                {
                    AccountKey = azureCredentials.AccountKey,
                    AccountName = snapshotSettings.AccountName,
                    ContainerName = snapshotSettings.ContainerName,
                    LoginRegion = snapshotSettings.LoginRegion,
                    DaysFromHotToCool = snapshotSettings.DaysFromHotToCool.Value,
                    DaysFromCoolToArchive = snapshotSettings.DaysFromCoolToArchive.Value
                };
            }

            // The base lookup receives the possibly rebuilt credentials, not the caller's original
            // object.
            return base.GetReplicationItemsInfoForOrdinaryDownload(azureCredentials, snapshot, cancellationToken);
        }

        /// <summary>
        /// Tells that download for the specified item failed, with the specified message added.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="errorMessage"></param>
        protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
        {
            // Logs the cause first. It then reports the failure as an error event through the same
            // handler as normal progress, so the event lands in outputQueue with the request's
            // local path, part size and job info.
            CloudSpecificExceptionFilter(e);
            DownloadProgressChangedHandler(new AzureDownloadProgress()
            {
                PartSize = r.PartSize,
                Path = r.DownloadToFilePath,
                IsError = true,
                ErrorMessage = errorMessage,
                JobMetaInfo = r.JobMetaInfo
            });
        }

        /// <summary>
        /// Handling continuous flow of download events. Each event represents amount of changes done during item downloading.
        /// </summary>
        /// <param name="p"></param>
        protected override void DownloadProgressChangedHandler(ReplicationItemDownloadEventArgs p)
        {
            // Only AzureDownloadProgress is accepted; FailRequest and DownloadExceptionFilter both
            // build that type, so their events pass this check.
            if (!(p is CloudInteractionManager.AzureInteraction.AzureDownloadProgress))
            {
                throw new ArgumentException("Incorrect events type. Expected: " + typeof(CloudInteractionManager.AzureInteraction.AzureDownloadProgress).Name + ".Actual: " + p.GetType().Name);
            }

            var downloadProgress = p as CloudInteractionManager.AzureInteraction.AzureDownloadProgress;

            // outputQueue is only written under queueLocker, so responses from downloads running
            // at the same time do not interleave with other code holding the same lock.
            lock (queueLocker)
            {
                BaseReplicationItemDownloadResponse r = new BaseReplicationItemDownloadResponse()
                {
                    PartSize = downloadProgress.PartSize,
                    PartNumber = downloadProgress.PartNumber,
                    RangeStart = downloadProgress.RangeBytesStart,
                    RangeLength = downloadProgress.RangeSize,
                    ProgressPercent = downloadProgress.ProgressPercent,
                    Filepath = downloadProgress.Path,
                    IsCancelled = downloadProgress.IsCancelled,
                    IsError = downloadProgress.IsError,
                    ErrorMessage = downloadProgress.ErrorMessage,
                    JobMetaInfo = downloadProgress.JobMetaInfo
                };

                outputQueue.Enqueue(r);
            }

            // Logged after the lock is released, so logging does not lengthen the time the queue
            // is held.
            logger.LogInfo(string.Format("{0}::Download. Item with path '{1}' and progress {2} was enqueued.",
                                            GetType().Name, downloadProgress.Path, downloadProgress.ProgressPercent));
        }

        protected override void CloudSpecificExceptionFilter(Exception e)
        {
            // Looks only at the exception and its direct inner exception; an error nested two
            // levels deep falls through to the generic message. Nothing is rethrown, so this
            // affects logging only.
            if (e.InnerException is AzureContainerNotFound || e is AzureContainerNotFound)
            {
                logger.LogError("Container not found. Please check container name. Error message: " + e.Message);
            }
            else if (e.InnerException is AzureBlobNotExistException || e is AzureBlobNotExistException)
            {
                logger.LogError("Blob not found. Error message: " + e.Message);
            }
            else
            {
                logger.LogError("Error message: " + e.Message);
            }
        }


        /// <summary>
        /// Chooses by exception kind. Cancellation marks every request in the batch as cancelled
        /// and deletes their local files. An AggregateException fails the current request with its
        /// inner message, and anything else fails the current request with its own message.
        /// </summary>
        protected override void DownloadExceptionFilter(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest currentRequest, Exception e)
        {
            // Passed to SafeDeleteWithRetryCount as the retry count and the delay between retries
            // for each local file.
            const int maxRetryCountForFileDeleting = 10;
            const int delayBetweenRetriesSec = 5;

            // TaskCanceledException derives from OperationCanceledException, so it also takes this
            // branch.
            if (e is OperationCanceledException)
            {
                OperationCanceledException exception = (OperationCanceledException)e;

                LogTaskCancelled(exception);
                
                // Every request in the batch gets a cancelled event, not only the current one; the
                // event's Path is the request's OriginalFilePath.
                requests.ForEachWithIndex((r, i) => 
                    DownloadProgressChangedHandler(new CloudInteractionManager.AzureInteraction.AzureDownloadProgress()
                    {
                        Path = r.OriginalFilePath, IsCancelled = true, JobMetaInfo = r.JobMetaInfo
                    }));

                // A file that cannot be deleted is only logged, so the loop goes on to the
                // remaining files and no exception leaves the filter.
                requests.Select(r => r.DownloadToFilePath).ForEachWithIndex((p, i) => 
                {
                    logger.LogInfo("Deleting file " + p + ", because download job was cancelled");
                    string error = string.Empty;
                    if (!FileHelper.SafeDeleteWithRetryCount(p, maxRetryCountForFileDeleting, delayBetweenRetriesSec, out error))
                    {
                        logger.LogInfo("Failed to delete file " + p + ". Error: " + error);
                    }
                });
            }
            else if (e is AggregateException)
            {
                AggregateException ae = (AggregateException)e;

                // Both branches fail the current request with the inner exception's message; the
                // three known inner types only skip the extra diagnostic logging below.
                if (ae.InnerException is AzureBlobNotExistException ||
                        ae.InnerException is AzureContainerNotFound ||
                        ae.InnerException is FileNotFoundException)
                {
                    // The whole AggregateException is passed on, so CloudSpecificExceptionFilter
                    // can still recognise a container or blob error in its inner exception.
                    FailRequest(currentRequest, ae, ae.InnerException.Message);
                }
                else
                {
                    logger.LogError("Unknown aggregate exception with inner exception type " + ae.InnerException.GetType().Name + " occured.Error message: " + ae.Message);
                    logger.LogError("Error message: " + ae.Message + " occured");
                    // Goes below the first inner exception so the log shows the deepest cause,
                    // which may differ from the message sent with the failure.
                    Exception innerMostException = e.GetInnerMostExceptionOrSelf();
                    logger.LogError("Inner most exception type: " + innerMostException.GetType().Name + ", error message: " + innerMostException.Message);
                    FailRequest(currentRequest, ae, ae.InnerException.Message);
                }
            }
            else
            {
                FailRequest(currentRequest, e, e.Message);
            }
        }

        /// <summary>
        /// Builds one parameter object per request, in request order. Each carries the parts
        /// already downloaded and the part size, along with the original path and job info.
        /// </summary>
        protected override List<DownloadAdditionalParameters> GetDownloadAdditionalParameters(List<ReplicationItemDownloadRequest> downloadRequests)
        {
            List<DownloadAdditionalParameters> parameters = new List<DownloadAdditionalParameters>();

            foreach (var r in downloadRequests)
            {
                parameters.Add(new DownloadAdditionalParameters()
                {
                    JobMetaInfo = r.JobMetaInfo,
                    FilePath = r.OriginalFilePath,
                    DownloadedPartsNumbers = r.DownloadedPartsNumbers,
                    PartSize = r.PartSize
                });
            }

            return parameters;
        }
    }
}
