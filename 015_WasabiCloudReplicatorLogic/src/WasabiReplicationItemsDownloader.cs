/*
 * Adapts the generic S3 items downloader to Wasabi by plugging in the Wasabi S3 operations and
 * deciding how failed or cancelled downloads are reported. HandleDownloadException sorts a caught
 * exception. Every failure goes through FailRequest, which logs it via LogError and raises a
 * WasabiDownloadProgress flagged as an error through DownloadProgressChangedHandler. A
 * cancellation instead reports each request as cancelled and tries to delete each target file.
 */
using Amazon.Runtime;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.Wasabi;
using DataAccessLayer.Entities.Wasabi;
using WasabiDownloadProgressState = Common.Models.Wasabi.WasabiDownloadProgressState;
using CloudInteractionManager.S3CompatibleBase.S3;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.Wasabi;
using CloudInteractionManager.Wasabi.Exceptions;
using CloudInteractionManager.Wasabi.Interfaces;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WasabiCloudReplicatorLogic
{
    /// <summary>
    /// Wasabi implementation of generic <see cref="S3ReplicationItemsDownloader{S3DownloadProgress_T, S3AuthModel_T, S3AuthModelShort_T, S3AuthSnapshotSettings_T}" />
    /// </summary>
    /// <seealso cref="S3GenericCloudReplicatorLogic.S3ReplicationItemsDownloader{CloudInteractionManager_Wasabi.WasabiDownloadProgress,Common.Models.Wasabi.WasabiAuthModel, Common.Models.Wasabi.WasabiAuthModelShort, DataAccessLayer.Entities.Wasabi.WasabiAuthSnapshotSettings}" />
    public class WasabiReplicationItemsDownloader : S3ReplicationItemsDownloader<WasabiDownloadProgress, WasabiAuthModel, WasabiAuthModelShort, WasabiAuthSnapshotSettings>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WasabiReplicationItemsDownloader"/> class.
        /// </summary>
        /// <param name="resolver">The resolver.</param>
        /// <param name="logger">The logger.</param>
        public WasabiReplicationItemsDownloader(ICloudReplicatorResolver resolver, ILog logger) :
            base(resolver, logger, "WasabiCloudReplicator")
        {
            // The operations object is looked up under the same replicator name that is passed to
            // the base constructor.
            downloader = resolver.GetServiceByName<IWasabiS3Operations>("WasabiCloudReplicator");
        }

        /// <summary>
        /// Gets the name of the downloader type.
        /// </summary>
        protected override string GetDownloaderTypeName()
        {
            return "WasabiReplicationItemsDownloader";
        }

        /// <summary>
        /// Handles the download exception.
        /// </summary>
        /// <param name="requests">The requests.</param>
        /// <param name="request">The request.</param>
        /// <param name="e">The e.</param>
        /// <param name="maxRetryCountForFileDeleting">The maximum retry count for file deleting.</param>
        /// <param name="delayBetweenRetriesSec">The delay between retries in sec.</param>
        protected override void HandleDownloadException(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest request, Exception e, int maxRetryCountForFileDeleting, int delayBetweenRetriesSec)
        {
            var oce = e as OperationCanceledException;
            if (oce != null)
            {
                // On cancellation, every request in the batch, not just the one passed in, gets a
                // cancelled progress report, and each target file is deleted afterwards.
                LogTaskCancelled(oce);

                requests.ForEachWithIndex((r, i) =>
                {
                    // This report uses OriginalFilePath as Path, while FailRequest reports
                    // DownloadToFilePath.
                    var progress = new WasabiDownloadProgress()
                    {
                        DownloadProgressState = WasabiDownloadProgressState.Unknown,
                        DownloadType = DownloadType.Multipart,
                        Path = r.OriginalFilePath,
                        IsCancelled = true,
                        JobMetaInfo = r.JobMetaInfo
                    };

                    DownloadProgressChangedHandler(progress);
                });

                requests.Select(r => r.DownloadToFilePath)
                    .ForEachWithIndex((p, i) =>
                    {
                        logger.LogInfo($"Deleting file {p}, because download job was cancelled");

                        // ReSharper disable once RedundantAssignment
                        string errorMessage = string.Empty;

                        // Passes maxRetryCountForFileDeleting and delayBetweenRetriesSec to
                        // FileHelper.SafeDeleteWithRetryCount. A false return is only logged at
                        // info level, and the loop goes on with the next file.
                        if (!FileHelper.SafeDeleteWithRetryCount(p,
                            maxRetryCountForFileDeleting,
                            delayBetweenRetriesSec, out errorMessage))
                        {
                            logger.LogInfo($"Failed to delete file {p}. Error: {errorMessage}");
                        }
                    });
            }

            // An OperationCanceledException is not an AggregateException, so after the
            // cancellation handling above it reaches the final else branch, and FailRequest is
            // also called for the request passed in.
            var ae = e as AggregateException;

            if (ae != null)
            {
                // Only the direct InnerException is tested here, not the innermost one that
                // LogError examines. Both branches fail the request with the inner message; the
                // unknown-type branch also logs the type name.
                if (ae.InnerException is WasabiBucketKeyNotFoundException
                    || ae.InnerException is WasabiBucketNotFoundException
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
                // A non-aggregate exception fails the request with its own message.
                FailRequest(request, e, e.Message);
            }
        }

        /// <summary>
        /// Called from HandleDownloadException for both aggregate and plain exceptions; e is what
        /// gets logged, while errorMessage becomes the reported text.
        /// </summary>
        protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
        {
            LogError(e);

            // Each failure report carries the request's part size and JobMetaInfo, with IsError
            // set and the state left as Unknown.
            var progress = new WasabiDownloadProgress()
            {
                DownloadProgressState = WasabiDownloadProgressState.Unknown,
                DownloadType = DownloadType.Multipart,
                PartSize = r.PartSize,
                Path = r.DownloadToFilePath,
                IsError = true,
                ErrorMessage = errorMessage,
                JobMetaInfo = r.JobMetaInfo
            };

            DownloadProgressChangedHandler(progress);
        }

        protected override void LogError(Exception e)
        {
            var innerMost = e.GetInnerMostExceptionOrSelf();

            // Wasabi and generic S3 variants of the not-found exceptions are logged the same way,
            // after unwrapping to the innermost exception.
            if (innerMost is WasabiBucketNotFoundException || innerMost is S3BucketNotFoundException)
            {
                logger.LogError("Bucket not found. Please check bucket name. Error message: " + innerMost.Message);
            }
            else if (innerMost is WasabiBucketKeyNotFoundException || innerMost is S3BucketKeyNotFoundException)
            {
                logger.LogError("Key not found. Error message: " + innerMost.Message);
            }
            else
            {
                // Any other exception is logged with only its innermost message.
                logger.LogError("Error message: " + innerMost.Message);
            }
        }
    }
}
