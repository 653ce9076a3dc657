/*
 * Adapts the generic S3 download pipeline to ActiveScale, with the constructor resolving
 * ActiveScale S3 operations as the downloader. On cancellation, every request in the batch is
 * reported as failed and cancelled through DownloadProgressChangedHandler, and each target file is
 * deleted with retries. Other errors go through FailRequest, which logs the error and publishes
 * one failed progress record for the single request involved.
 */
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.ActiveScale;
using CloudInteractionManager.ActiveScale;
using CloudInteractionManager.ActiveScale.Exceptions;
using CloudInteractionManager.ActiveScale.Interfaces;
using DataAccessLayer.Entities.ActiveScale;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3CompatibleBase.S3;

namespace ActiveScaleCloudReplicatorLogic
{
    public class ActiveScaleReplicationItemsDownloader : S3ReplicationItemsDownloader<
        ActiveScaleDownloadProgress,
        ActiveScaleAuthModel,
        ActiveScaleAuthModelShort,
        ActiveScaleAuthSnapshotSettings>
    {
        public ActiveScaleReplicationItemsDownloader(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "ActiveScaleCloudReplicator")
        {
            downloader = resolver.GetServiceByName<IActiveScaleS3Operations>("ActiveScaleCloudReplicator");
        }

        protected override string GetDownloaderTypeName()
        {
            return nameof(ActiveScaleReplicationItemsDownloader);
        }

        /// <summary>
        /// The cancellation block does not return, and an OperationCanceledException is not an
        /// AggregateException, so control also reaches the final else and the current request is
        /// additionally reported through FailRequest with the cancellation message.
        /// </summary>
        protected override void HandleDownloadException(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest request, Exception e, int maxRetryCountForFileDeleting, int delayBetweenRetriesSec)
        {
            if (e is OperationCanceledException oce)
            {
                LogTaskCancelled(oce);

                requests.ForEachWithIndex((r, i) =>
                {
                    // Cancelled records use each request's OriginalFilePath as Path, whereas
                    // FailRequest reports DownloadToFilePath.
                    DownloadProgressChangedHandler(new ActiveScaleDownloadProgress
                    {
                        DownloadProgressState = Common.Models.ActiveScale.ActiveScaleDownloadProgressState.Failed,
                        DownloadType = DownloadType.Multipart,
                        Path = r.OriginalFilePath,
                        IsCancelled = true,
                        JobMetaInfo = r.JobMetaInfo
                    });
                });
                // Deletes each partially written target file; a failed delete is only logged at
                // info level and does not stop the remaining deletions.
                requests.Select(r => r.DownloadToFilePath).ForEachWithIndex((p, i) =>
                {
                    logger.LogInfo("Deleting file " + p + ", because download job was cancelled");
                    string deleteError = string.Empty;
                    if (!FileHelper.SafeDeleteWithRetryCount(p, maxRetryCountForFileDeleting, delayBetweenRetriesSec, out deleteError))
                    {
                        logger.LogInfo("Failed to delete file " + p + ". Error: " + deleteError);
                    }
                });
            }

            if (e is AggregateException ae)
            {
                // Only the direct InnerException is checked here, not the innermost one, and both
                // branches fail the request with its message; the else branch just adds a log
                // naming the unexpected type.
                if (ae.InnerException is ActiveScaleBucketKeyNotFoundException
                    || ae.InnerException is ActiveScaleBucketNotFoundException
                    || ae.InnerException is FileNotFoundException)
                {
                    FailRequest(request, ae, ae.InnerException.Message);
                }
                else
                {
                    logger.LogError("Unknown aggregate exception with inner exception type " + ae.InnerException.GetType().Name + " occured");
                    FailRequest(request, ae, ae.InnerException.Message);
                }
            }
            else
            {
                FailRequest(request, e, e.Message);
            }
        }

        /// <summary>
        /// Logs first, then publishes a Failed multipart progress record flagged IsError for this
        /// request only, carrying its part size, target path and the given message.
        /// </summary>
        protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
        {
            LogError(e);
            DownloadProgressChangedHandler(new ActiveScaleDownloadProgress
            {
                DownloadProgressState = Common.Models.ActiveScale.ActiveScaleDownloadProgressState.Failed,
                DownloadType = DownloadType.Multipart,
                PartSize = r.PartSize,
                Path = r.DownloadToFilePath,
                IsError = true,
                ErrorMessage = errorMessage,
                JobMetaInfo = r.JobMetaInfo
            });
        }

        /// <summary>
        /// Unlike the uploader, both the message and the choice of text come from the innermost
        /// exception, and missing keys get their own wording.
        /// </summary>
        protected override void LogError(Exception e)
        {
            var innerExceptionOrSelf = e.GetInnerMostExceptionOrSelf();
            if (innerExceptionOrSelf is ActiveScaleBucketNotFoundException ||
                innerExceptionOrSelf is S3BucketNotFoundException)
            {
                logger.LogError("Bucket not found. Please check bucket name. Error message: " + innerExceptionOrSelf.Message);
            }
            else if (innerExceptionOrSelf is ActiveScaleBucketKeyNotFoundException ||
                innerExceptionOrSelf is S3BucketKeyNotFoundException)
            {
                logger.LogError("Key not found. Error message: " + innerExceptionOrSelf.Message);
            }
            else
            {
                logger.LogError("Error message: " + innerExceptionOrSelf.Message);
            }
        }
    }
}
