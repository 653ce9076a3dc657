/*
 * Supplies the cloud-specific parts of the generic download pipeline. When the credentials have no
 * bucket name, listing requests get one filled in from the snapshot. Progress events become
 * responses queued under queueLocker. Failures are routed by exception type: cancellation marks
 * every request in the batch as cancelled and deletes its partial file. Other errors fail only the
 * current request through FailRequest, which logs through CloudSpecificExceptionFilter and then
 * enqueues an error response.
 */
using CloudInteractionManager.BackBlaze;
using CloudInteractionManager.BackBlaze.Exceptions;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.BackBlaze;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.BackBlaze;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BackBlazeReplicatorLogic
{
    public class BackBlazeItemsDownloader : GenericReplicationItemsDownloader
    {
        public BackBlazeItemsDownloader(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "BackBlazeReplicator")
        { }
        public override DownloadAdditionCheckResult CanDownloadRequestBeAdded(IEnumerable<ReplicationItemDownloadRequest> replicationItemDownloadRequests)
        {
            // Every batch is accepted: code 0 is returned without looking at the requests.
            return new DownloadAdditionCheckResult { Code = 0 };
        }

        public override IList<ReplicationItem> GetReplicationItemsInfoForOrdinaryDownload(AuthModelBase credentials, Snapshot snapshot, System.Threading.CancellationToken cancellationToken)
        {
            if (!(credentials is BackBlazeAuthModel))
            {
                throw new ArgumentException($"Incorrect credentials type. Expected: {typeof(BackBlazeAuthModel)}. " +
                    $"Actual: {credentials.GetType().Name}");
            }

            var authModel = (BackBlazeAuthModel)credentials;
            // When the credentials carry no bucket name, a new model is built with the bucket
            // taken from the snapshot settings, so the caller's object stays unchanged. The
            // settings cast throws if the snapshot holds any other settings type.
            if (string.IsNullOrEmpty(authModel.BucketName))
            {
                authModel = new BackBlazeAuthModel
                {
                    AccountID = authModel.AccountID,
                    ApplicationKey = authModel.ApplicationKey,
                    BucketName = ((BackBlazeAuthSnapshotSettings)snapshot.SnapshotSettings).BucketName
                };
            }

            return base.GetReplicationItemsInfoForOrdinaryDownload(authModel, snapshot, cancellationToken);
        }

        protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
        {
            // Logging comes first; then an error response carrying the request's
            // DownloadToFilePath, PartSize and JobMetaInfo is enqueued through the progress
            // handler.
            CloudSpecificExceptionFilter(e);
            DownloadProgressChangedHandler(new BackBlazeDownloadProgress
            {
                Path = r.DownloadToFilePath,
                IsError = true,
                ErrorMessage = errorMessage,
                PartSize = r.PartSize,
                JobMetaInfo = r.JobMetaInfo
            });
        }

        protected override void DownloadProgressChangedHandler(ReplicationItemDownloadEventArgs p)
        {
            // The cast throws InvalidCastException for any other event type, so every caller in
            // this class builds a BackBlazeDownloadProgress. Only the enqueue runs under
            // queueLocker; the info log is written after the lock is released.
            var progress = (BackBlazeDownloadProgress)p;
            lock (queueLocker)
            {
                var response = new BaseReplicationItemDownloadResponse
                {
                    PartSize = progress.PartSize,
                    PartNumber = progress.PartNumber,
                    RangeStart = progress.RangeBytesStart,
                    RangeLength = progress.RangeSize,
                    ProgressPercent = progress.ProgressPercent,
                    Filepath = progress.Path,
                    IsCancelled = progress.IsCancelled,
                    IsError = progress.IsError,
                    ErrorMessage = progress.ErrorMessage,
                    JobMetaInfo = progress.JobMetaInfo
                };
                outputQueue.Enqueue(response);
            }

            logger.LogInfo($"{GetType().Name}::Download. Item with path '{progress.Path}' and progress {progress.ProgressPercent} was enqueued.");
        }

        protected override void CloudSpecificExceptionFilter(Exception e)
        {
            // Only the inner exception is tested, so a bucket or key error thrown directly,
            // without a wrapper, falls through to the generic message. Exactly one line is logged
            // per call.
            if (e.InnerException is BackBlazeBucketNotFoundException)
            {
                logger.LogError("Bucket not found. Please check bucket name. Error message: " + e.Message);
                return;
            }

            if (e.InnerException is BackBlazeBucketKeyNotFoundException)
            {
                logger.LogError("Key not found. Error message: " + e.Message);
                return;
            }

            logger.LogError("Error message: " + e.Message);
        }

        protected override void DownloadExceptionFilter(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest currentRequest, Exception e)
        {
            int maxRetryCountForFileDeleting = 10;
            int delayBetweenRetriesSec = 5;

            // TaskCanceledException derives from OperationCanceledException, so it also takes this
            // branch.
            if (e is OperationCanceledException)
            {
                var oce = (OperationCanceledException)e;
                LogTaskCancelled(oce);
                // On cancellation every request in the batch, not just the current one, is
                // reported as cancelled under its OriginalFilePath.
                requests.ForEachWithIndex((r, i) =>
                {
                    DownloadProgressChangedHandler(new BackBlazeDownloadProgress { Path = r.OriginalFilePath, IsCancelled = true, JobMetaInfo = r.JobMetaInfo });
                });

                requests.Select(r => r.DownloadToFilePath).ForEachWithIndex((p, i) =>
                {
                    this.logger.LogInfo($"Deleting file {p}, because download job was cancelled");
                    string errorMsg = string.Empty;
                    // Each DownloadToFilePath is deleted with retries bounded by the two limits
                    // above. A file that still cannot be deleted is only logged, and nothing is
                    // rethrown.
                    if (!FileHelper.SafeDeleteWithRetryCount(p, maxRetryCountForFileDeleting, delayBetweenRetriesSec, out errorMsg))
                    {
                        this.logger.LogInfo($"Failed to delete file {p}. Error: {errorMsg}");
                    }
                });
                return;
            }

            if (e is AggregateException)
            {
                var ae = (AggregateException)e;

                // Known inner types fail the request without the extra log line, while any other
                // inner type is logged first. Both paths pass the wrapper itself to FailRequest,
                // whose filter then finds the real error as the inner exception. For example, a
                // wrapped bucket-not-found error produces the bucket-not-found log line.
                if (ae.InnerException is BackBlazeBucketKeyNotFoundException ||
                    ae.InnerException is BackBlazeBucketNotFoundException ||
                    ae.InnerException is FileNotFoundException)
                {
                    FailRequest(currentRequest, ae, ae.InnerException.Message);
                    return;
                }
                logger.LogError($"Unknown aggregate exception with inner exception type {ae.InnerException.GetType().Name} occured");

                FailRequest(currentRequest, ae, ae.InnerException.Message);
                return;
            }

            FailRequest(currentRequest, e, e.Message);
            return;
        }

        protected override List<DownloadAdditionalParameters> GetDownloadAdditionalParameters(List<ReplicationItemDownloadRequest> downloadRequests)
        {
            var downloadAdditionalParameters = new List<DownloadAdditionalParameters>();
            foreach (var request in downloadRequests)
            {
                // One entry is made per request, in the same order. FilePath comes from
                // OriginalFilePath rather than the download target, and the part numbers already
                // downloaded are carried along.
                downloadAdditionalParameters.Add(new DownloadAdditionalParameters
                {
                    JobMetaInfo = request.JobMetaInfo,
                    FilePath = request.OriginalFilePath,
                    DownloadedPartsNumbers = request.DownloadedPartsNumbers,
                    PartSize = request.PartSize
                });
            }
            return downloadAdditionalParameters;
        }
    }
}
