/*
 * Specializes the generic downloader for the simple file transfer replicator. Every download batch
 * is accepted. When the credentials have no FilePath, the storage path and disk mark are taken
 * from the snapshot's settings before the base class lists the items. Cancellations, failures and
 * progress all become SimpleFileTransferDownloadProgress events that
 * DownloadProgressChangedHandler turns into responses on the shared outputQueue under queueLocker.
 * On cancellation, the destination files of the batch are deleted in a bounded retry loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.SimpleFileTransfer;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using CloudInteractionManager.SimpleFileTransfer;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferItemsDownloader : GenericReplicationItemsDownloader
    {
        public SimpleFileTransferItemsDownloader(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "SimpleFileTransferReplicator")
        {
        }
        /// <summary>
        /// Accepts every batch: code 0 is returned without looking at the requests.
        /// </summary>
        public override DownloadAdditionCheckResult CanDownloadRequestBeAdded(IEnumerable<ReplicationItemDownloadRequest> items)
        {
            return new DownloadAdditionCheckResult { Code = 0 };
        }
        public override IList<ReplicationItem> GetReplicationItemsInfoForOrdinaryDownload(AuthModelBase credentials, Snapshot snapshot, CancellationToken cancellationToken)
        {
            if (!(credentials is SimpleFileTransferAuthModel))
            {
                throw new ArgumentException(string.Format("Incorrect credentials type. Expected: {0}. ", typeof(SimpleFileTransferAuthModel)) + "Actual: " + credentials.GetType().Name);
            }
            var concreteCredentials = (SimpleFileTransferAuthModel)credentials;
            // With an empty FilePath, a new credential object is built from the same login and
            // password plus the disk mark text, disk mark GUID and storage path held in the
            // snapshot settings. The casts throw InvalidCastException if the settings are of
            // another type.
            if (string.IsNullOrEmpty(concreteCredentials.FilePath))
            {
                var browserCred = new SimpleFileTransferAuthModel()
                {
                    Login = concreteCredentials.Login,
                    Password = concreteCredentials.Password,
                    DiskMarkTxt = ((SimpleFileTransferAuthSnapshotSettings)snapshot.SnapshotSettings).DiskMarkText,
                    DiskMarkGuid = ((SimpleFileTransferAuthSnapshotSettings)snapshot.SnapshotSettings).DiskMarkGuid,
                    FilePath = ((SimpleFileTransferAuthSnapshotSettings)snapshot.SnapshotSettings).FileStoragePath
                };

                concreteCredentials = browserCred;
            }
            return base.GetReplicationItemsInfoForOrdinaryDownload(concreteCredentials, snapshot, cancellationToken);
        }

        /// <summary>
        /// Only logs and never rethrows; an inner FileNotFoundException gets its own message
        /// prefix.
        /// </summary>
        protected override void CloudSpecificExceptionFilter(Exception e)
        {
            if (e.InnerException is System.IO.FileNotFoundException)
            {
                logger.LogError("File not found exception. Error message: " + e.Message);
                return;
            } logger.LogError("Error message: " + e.Message);
        }

        protected override void DownloadExceptionFilter(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest currentRequest, Exception e)
        {
            // delayBetweenRetriesSec works as the pass counter of the loop below: each pass sleeps
            // one second and adds one, so there are at most 10 passes.
            int maxRetryCountForFileDeleting = 10;
            int delayBetweenRetriesSec = 0;
            bool fileDeleted = false;
            if (e is OperationCanceledException)
            {
                LogTaskCancelled(e as OperationCanceledException);
                // Every request in the batch, not just the current one, is reported as cancelled
                // with its destination path.
                requests.ForEachWithIndex((r, i) =>
                {
                    DownloadProgressChangedHandler(new SimpleFileTransferDownloadProgress()
                    {
                        DownloadDestinationPath = r.DownloadToFilePath,
                        Path = r.OriginalFilePath,
                        IsCancelled = true,
                        JobMetaInfo = r.JobMetaInfo
                    });
                });
                // paths is a lazy query, so it is re-evaluated over requests on every pass.
                var paths = requests.Select(r => r.DownloadToFilePath);
                // Each pass tries every destination path. fileDeleted turns true once any single
                // delete succeeds, and the loop then stops after that pass's one-second sleep;
                // otherwise it stops after 10 passes, about 10 seconds.
                do
                {
                    paths.ForEachWithIndex((p, i) =>
                    {
                        logger.LogInfo("Deleting file " + p + ", because download job was cancelled");

                        string errorMessage = String.Empty;
                        if (!FileHelper.SafeDelete(p, out errorMessage))
                        {
                            logger.LogInfo("Failed to delete file " + p + ". Error: " + errorMessage);
                        }
                        else
                            fileDeleted = true;
                    });
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    delayBetweenRetriesSec++;
                } while (delayBetweenRetriesSec < maxRetryCountForFileDeleting && !fileDeleted);
                return;
            }
            // For errors other than cancellation, the exception is logged and only the current
            // request is reported as failed, carrying e.Message.
            CloudSpecificExceptionFilter(e);
            DownloadProgressChangedHandler(new SimpleFileTransferDownloadProgress()
            {
                Path = currentRequest.OriginalFilePath,
                PartSize = currentRequest.PartSize,
                IsError = true,
                ErrorMessage = e.Message,
                JobMetaInfo = currentRequest.JobMetaInfo,
                DownloadDestinationPath = currentRequest.DownloadToFilePath
            });
        }

        /// <summary>
        /// Builds one resume entry per request, in the same order, carrying the part size and the
        /// part numbers already downloaded.
        /// </summary>
        protected override List<DownloadAdditionalParameters> GetDownloadAdditionalParameters(List<ReplicationItemDownloadRequest> downloadRequests)
        {
            var additionalParametersList = new List<DownloadAdditionalParameters>();
            foreach (var downloadRequest in downloadRequests)
            {
                additionalParametersList.Add(new DownloadAdditionalParameters()
                {
                    JobMetaInfo = downloadRequest.JobMetaInfo,
                    FilePath = downloadRequest.OriginalFilePath,
                    DownloadedPartsNumbers = downloadRequest.DownloadedPartsNumbers,
                    PartSize = downloadRequest.PartSize
                });
            }
            return additionalParametersList;
        }

        /// <summary>
        /// Unlike DownloadExceptionFilter, this puts the destination path in Path, leaves
        /// DownloadDestinationPath unset and reports the caller's errorMessage instead of
        /// e.Message.
        /// </summary>
        protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
        {
            CloudSpecificExceptionFilter(e);
            DownloadProgressChangedHandler(new SimpleFileTransferDownloadProgress()
            {
                Path = r.DownloadToFilePath,
                PartSize = r.PartSize,
                IsError = true,
                ErrorMessage = errorMessage,
                JobMetaInfo = r.JobMetaInfo
            });
        }

        /// <summary>
        /// The cast throws if an event of another type arrives. Holding queueLocker keeps this
        /// enqueue from interleaving with other users of outputQueue.
        /// </summary>
        protected override void DownloadProgressChangedHandler(ReplicationItemDownloadEventArgs p)
        {
            var args = (SimpleFileTransferDownloadProgress)p;
            lock (queueLocker)
            {
                var status = string.Format(
                        "Progress: {0}, ", args.ProgressPercent)
                    + "Download destination path: " + args.DownloadDestinationPath + ", FilePath: " + args.Path + ","
                    + string.Format(" Part number: {0}, ", args.PartNumber)
                    + string.Format("Chunk size: {0}, ", args.ChunkSize)
                    + string.Format("IsError: {0},", args.IsError)
                    + string.Format(" IsCancelled: {0}", args.IsCancelled);
                logger.LogInfo("SimpleFileTransferItemsDownloader::DownloadProgressChangedHandler, " + status);
                var response = new SimpleFileTransferReplicationItemDownloadResponse
                {
                    PartSize = args.PartSize,
                    PartNumber = args.PartNumber,
                    RangeStart = args.BytesRangeStart,
                    RangeLength = args.BytesRangeEnd - args.BytesRangeStart,
                    Filepath = args.DownloadDestinationPath,
                    ProgressPercent = args.ProgressPercent,
                    IsCancelled = args.IsCancelled,
                    IsError = args.IsError,
                    ErrorMessage = args.ErrorMessage,
                    JobMetaInfo = args.JobMetaInfo,
                };

                outputQueue.Enqueue(response);
            }
        }
    }
}
