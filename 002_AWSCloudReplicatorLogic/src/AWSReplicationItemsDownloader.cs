/*
 * Supplies the AWS-specific error handling for the generic S3 downloader. HandleDownloadException
 * decides what to report when a download fails. A cancellation marks every request in the batch as
 * cancelled and deletes their target files. The failed request is then reported through
 * FailRequest, which logs via LogError and raises an error progress event through the base class's
 * DownloadProgressChangedHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.AWS.Interfaces;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.AWS;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace AWSCloudReplicatorLogic
{
    public class AWSReplicationItemsDownloader : S3ReplicationItemsDownloader<AWSDownloadProgress, AWSAuthModel, AWSAuthModelShort, DataAccessLayer.Entities.AWS.AWSAuthSnapshotSettings>
    {
        public AWSReplicationItemsDownloader(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger, "AWSCloudReplicator")
        {
            // Sets the downloader to the AWS S3 operations service registered under the replicator
            // name.
            this.downloader = resolver.GetServiceByName<IAmazonS3Operations>("AWSCloudReplicator");
        }

        protected override string GetDownloaderTypeName()
        {
            return "AWSReplicationItemsDownloader";
        }
        protected override void HandleDownloadException(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest request, Exception e, int maxRetryCountForFileDeleting, int delayBetweenRetriesSec)
        {
            // A cancellation is handled for the whole batch in requests, not only for the request
            // that raised it.
            var opCanceledE = e as OperationCanceledException;
            if (opCanceledE != null)
            {
                this.LogTaskCancelled(opCanceledE);
                // Each request gets a progress event flagged IsCancelled and keyed by its original
                // path, so listeners learn of every affected file.
                requests.ForEachWithIndex((r, i) =>
                {
                    this.DownloadProgressChangedHandler(new AWSDownloadProgress
                    {
                        DownloadProgressState = AWSDownloadProgressState.RequestedFromGlacier,
                        DownloadType = CloudInteractionManager.S3CompatibleBase.S3.DownloadType.Multipart,
                        Path = r.OriginalFilePath,
                        IsCancelled = true,
                        JobMetaInfo = r.JobMetaInfo
                    });
                });
                // Partly written files at each request's DownloadToFilePath are removed. If a file
                // still cannot be deleted after maxRetryCountForFileDeleting attempts spaced
                // delayBetweenRetriesSec apart, that is only logged and the loop moves on to the
                // next file.
                requests.Select(r => r.DownloadToFilePath).ForEachWithIndex((p, i) =>
                {
                    this.logger.LogInfo($"Deleting file {p}, because download job was cancelled");
                    var error = string.Empty;
                    if (!FileHelper.SafeDeleteWithRetryCount(p, maxRetryCountForFileDeleting, delayBetweenRetriesSec, out error))
                    {
                        this.logger.LogInfo($"Failed to delete file {p}. Error: {error}");
                    }
                });
            }

            // This is not an else-if of the cancellation check. An OperationCanceledException is
            // not an AggregateException, so a cancellation also reaches the final else and fails
            // the request with its own message.
            var aggregateEx = e as AggregateException;
            if (aggregateEx != null)
            {
                // Known causes are a missing key, a missing bucket and a missing local file. In
                // each case the reported message is the inner exception's message.
                if (aggregateEx.InnerException is AWSBucketKeyNotFoundException ||
                    aggregateEx.InnerException is AWSBucketNotFoundException || aggregateEx.InnerException is FileNotFoundException)
                {
                    this.FailRequest(request, aggregateEx, aggregateEx.InnerException.Message);
                }
                else
                {
                    // Any other inner type is logged as unknown first, but the request is failed
                    // exactly as for the known causes.
                    this.logger.LogError($"Unknown aggregate exception with inner exception type {aggregateEx.InnerException.GetType().Name} occured");
                    this.FailRequest(request, aggregateEx, aggregateEx.InnerException.Message);
                }
            }
            else
            {
                // A plain exception is reported with its own message.
                this.FailRequest(request, e, e.Message);
            }
        }

        /// <summary>
        /// Reports the failure as a progress event flagged IsError. It carries the target path,
        /// part size and JobMetaInfo, which AWSReplicationManager sets to the job id.
        /// DownloadProgressState stays RequestedFromGlacier, as in the cancellation events.
        /// </summary>
        protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
        {
            this.LogError(e);
            this.DownloadProgressChangedHandler(new AWSDownloadProgress
            {
                DownloadProgressState = AWSDownloadProgressState.RequestedFromGlacier,
                DownloadType = CloudInteractionManager.S3CompatibleBase.S3.DownloadType.Multipart,
                PartSize = r.PartSize,
                Path = r.DownloadToFilePath,
                IsError = true,
                ErrorMessage = errorMessage,
                JobMetaInfo = r.JobMetaInfo
            });
        }

        /// <summary>
        /// Only the immediate inner exception is checked. A not-found error nested one level deeper
        /// gets the generic message.
        /// </summary>
        protected override void LogError(Exception e)
        {
            if (e.InnerException is AWSBucketNotFoundException)
            {
                this.logger.LogError("Bucket not found. Please check bucket name. Error message: " + e.Message);
            }
            else if (e.InnerException is AWSBucketKeyNotFoundException)
            {
                this.logger.LogError("Key not found. Error message: " + e.Message);
            }
            else
            {
                this.logger.LogError("Error message: " + e.Message);
            }
        }
    }
}
