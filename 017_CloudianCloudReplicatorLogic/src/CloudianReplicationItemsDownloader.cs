using CloudInteractionManager.Cloudian;
using CloudInteractionManager.Cloudian.Exceptions;
using CloudInteractionManager.Cloudian.Interfaces;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.Cloudian;
using DataAccessLayer.Entities.Cloudian;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Cloudian item downloader over <see cref="ICloudianS3Operations"/>.
    /// </summary>
    public class CloudianReplicationItemsDownloader : S3ReplicationItemsDownloader<CloudianDownloadProgress, CloudianAuthModel, CloudianAuthModelShort, CloudianAuthSnapshotSettings>
    {
        public CloudianReplicationItemsDownloader(ICloudReplicatorResolver resolver, ILog logger) :
            base(resolver, logger, "CloudianCloudReplicator")
        {
            downloader = resolver.GetServiceByName<ICloudianS3Operations>("CloudianCloudReplicator");
        }

        protected override string GetDownloaderTypeName()
        {
            return nameof(CloudianReplicationItemsDownloader);
        }

        /// <summary>
        /// On cancellation every request of the batch is reported cancelled and its partial file
        /// deleted; the failed request is then reported through FailRequest.
        /// </summary>
        protected override void HandleDownloadException(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest request, Exception e, int maxRetryCountForFileDeleting, int delayBetweenRetriesSec)
        {
            if (e is OperationCanceledException oce)
            {
                LogTaskCancelled(oce);

                requests.ForEachWithIndex((r, i) =>
                {
                    DownloadProgressChangedHandler(new CloudianDownloadProgress
                    {
                        DownloadProgressState = Common.Models.Cloudian.CloudianDownloadProgressState.Unknown,
                        DownloadType = DownloadType.Multipart,
                        Path = r.OriginalFilePath,
                        IsCancelled = true,
                        JobMetaInfo = r.JobMetaInfo
                    });
                });

                requests.Select(r => r.DownloadToFilePath).ForEachWithIndex((p, i) =>
                {
                    logger.LogInfo($"Deleting file {p}, because download job was cancelled");
                    string errorMessage;
                    if (!FileHelper.SafeDeleteWithRetryCount(p, maxRetryCountForFileDeleting, delayBetweenRetriesSec, out errorMessage))
                    {
                        logger.LogInfo($"Failed to delete file {p}. Error: {errorMessage}");
                    }
                });
            }

            if (e is AggregateException ae)
            {
                if (!(ae.InnerException is CloudianBucketKeyNotFoundException
                    || ae.InnerException is CloudianBucketNotFoundException
                    || ae.InnerException is FileNotFoundException))
                {
                    logger.LogError("Unknown aggregate exception with inner exception type " + ae.InnerException.GetType().Name + " occured");
                }
                FailRequest(request, ae, ae.InnerException.Message);
            }
            else
            {
                FailRequest(request, e, e.Message);
            }
        }

        /// <summary>
        /// Reports the failure as an error progress event carrying the local path and part size.
        /// </summary>
        protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
        {
            LogError(e);

            DownloadProgressChangedHandler(new CloudianDownloadProgress
            {
                DownloadProgressState = Common.Models.Cloudian.CloudianDownloadProgressState.Unknown,
                DownloadType = DownloadType.Multipart,
                PartSize = r.PartSize,
                Path = r.DownloadToFilePath,
                IsError = true,
                ErrorMessage = errorMessage,
                JobMetaInfo = r.JobMetaInfo
            });
        }

        protected override void LogError(Exception e)
        {
            var innerMost = e.GetInnerMostExceptionOrSelf();

            if (innerMost is CloudianBucketNotFoundException || innerMost is S3BucketNotFoundException)
            {
                logger.LogError("Bucket not found. Please check bucket name. Error message: " + innerMost.Message);
            }
            else if (innerMost is CloudianBucketKeyNotFoundException || innerMost is S3BucketKeyNotFoundException)
            {
                logger.LogError("Key not found. Error message: " + innerMost.Message);
            }
            else
            {
                logger.LogError("Error message: " + innerMost.Message);
            }
        }
    }
}
