/*
 * Specializes the generic replication manager for S3-compatible storage by reacting to upload and
 * download job outcomes and by checking snapshots before downloads. FindInvalidUploads asks the
 * uploader about each partly uploaded item and returns those whose upload can't be continued. The
 * completion, cancel and failure handlers set the job's Status, and a finished upload job is
 * marked Completed only after every item is confirmed stored. Before a download, the caller's keys
 * are validated against the snapshot's bucket, and keys that differ are saved as a new settings
 * row that the snapshot is then pointed at.
 */
using Amazon.Runtime;
using Amazon.S3.Model;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using DataAccessLayer;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.S3Compatible.Base;
using DataAccessLayer.Exceptions;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;
using S3GenericCloudReplicatorLogic.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Helpers;
using System.Security.Authentication;
using System.IO;
using System.Collections;
using ReplicatorCommon.Exceptions;
using System.Dynamic;

namespace S3GenericCloudReplicatorLogic.Managers
{
    public abstract partial class S3ReplicationManager<TS3UploadJob, TS3DownloadJob, TS3AuthModel, TS3AuthModelShort, TS3Snapshot, TS3AuthSnapshotSettings, TS3BrowsingParametersModel, TS3ValidationParameters> : GenericReplicationManager<TS3UploadJob, TS3DownloadJob, TS3AuthModel, TS3AuthModelShort, TS3Snapshot, TS3AuthSnapshotSettings, TS3BrowsingParametersModel>
        where TS3UploadJob : S3UploadJob, new()
        where TS3DownloadJob : S3DownloadJob, new()
        where TS3AuthModel : S3AuthModelBase, new()
        where TS3AuthModelShort : S3AuthModelShortBase, new()
        where TS3Snapshot : DataAccessLayer.Entities.S3Compatible.Base.S3Snapshot, new()
        where TS3AuthSnapshotSettings : S3AuthSnapshotSettings, new()
        where TS3BrowsingParametersModel : S3BrowsingParametersModel, new()
        where TS3ValidationParameters : S3ValidationParams, new()
    {
        #region Constructors
        protected S3ReplicationManager(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
            // Every log call in this class goes through this field.
            this.logger = logger;
        }
        #endregion

        #region Abstract Methods

        protected override ReplicationItemChangeTierRequest CreateChangeTierRequest(AuthModelBase authModelBase, ReplicationItem ri, CancellationToken cancellationToken)
        {
            return new ReplicationItemChangeTierRequest();
        }

        #endregion

        #region Overrides of GenericReplicationManager

        protected override List<UploadJobItem> FindInvalidUploads(UploadJob job)
        {
            var insorrectUploads = new List<UploadJobItem>();
            // Only items below 100 percent that already carry an upload id are checked, and ToList
            // copies that set before the loop starts. An item at 40 percent with an upload id is
            // checked, while one at 100 percent or one with an empty id is skipped.
            foreach (var item in job.UploadJobItems.Where(i => i.UploadProgressPercent != 100 && !string.IsNullOrEmpty(i.UploadId)).ToList())
            {
                var uploadRequest = CreateUploadRequest(item, job.CancellationTokenSource.Token);
                string connectionId = null;
                // The result's Code holds an S3UploadRequestCheckResult value, and the checks
                // below act on that value.
                var result = uploader.CanUploadRequestBeAdded(uploadRequest, out connectionId, job.CancellationTokenSource.Token);
                if (result.Code == (int)S3UploadRequestCheckResult.Error)
                {
                    // Error and Cancelled stop the whole scan by throwing, so no list is returned
                    // for the job.
                    throw new Exception(result.Information);
                }
                if (result.Code == (int)S3UploadRequestCheckResult.Cancelled)
                {
                    throw new TaskCanceledException(result.Information);
                }
                // Any other non-Ok code, such as UploadIdDoesNotExist or NoInternetConnection,
                // marks the item invalid and the loop goes on.
                if (result.Code != (int)S3UploadRequestCheckResult.Ok)
                {
                    logger.LogError(string.Format("FindInvalidUploads. Item: {0}. Upload id: {1}. Result: {2}",
                        item.ReplicationItem.Path, item.UploadId, result));
                    insorrectUploads.Add(item);
                }
            }
            return insorrectUploads;
        }

        /// <summary>
        /// Marks an upload job Completed, with progress 100 and snapshot location Both, only after
        /// VerifyAllItemsAreUploaded confirms every item. Otherwise the job is set to Failed and an
        /// exception leaves the method.
        /// </summary>
        protected override void HandleUploadJobCompleted(UploadJob job)
        {
            logger.LogInfo(string.Format("{0}. All uploads for job {1} completed. Checking if all items in S3",
                nameof(HandleUploadJobCompleted), job.Id));
            bool allItemsUploaded = false;
            string stringPath = null;
            try
            {
                string path = string.Empty;
                // VerifyAllItemsAreUploaded may fill path. A non-empty value is kept and passed to
                // NotAllItemsUploaded, while an empty one leaves null there.
                allItemsUploaded = VerifyAllItemsAreUploaded(job, ref path);
                if (!String.IsNullOrEmpty(path))
                {
                    stringPath = path;
                }
            }
            catch (Exception ex)
            {
                // The inner-most message becomes the job's ErrorMessage, while the log gets the
                // outer message; the bare throw keeps the original stack.
                var innerMostException = ex.GetInnerMostExceptionOrSelf();
                logger.LogError("HandleUploadJobCompleted. Error while validating uploaded items. Message: " + ex.Message);
                job.ErrorMessage = innerMostException.Message;
                job.Status = JobStatusEnum.Failed;
                throw;
            }
            if (!allItemsUploaded)
            {
                job.Status = JobStatusEnum.Failed;
                throw new NotAllItemsUploaded(stringPath);
            }
            job.Progress = 100;
            job.UploadSnapshot.SnapshotLocation = SnapshotLocationEnum.Both;
            job.Status = JobStatusEnum.Completed;
        }

        /// <summary>
        /// Cancellation only logs and sets the status; the job's ErrorMessage is not touched.
        /// </summary>
        protected override void HandleUploadJobCancelled(UploadJob job)
        {
            logger.LogInfo(string.Format("Upload job {0} was cancelled", job.Id));
            job.Status = JobStatusEnum.Cancelled;
        }

        /// <summary>
        /// Stores the given message on the job and sets it to Failed; the log line holds only the
        /// job id.
        /// </summary>
        protected override void HandleUploadJobFailed(UploadJob job, string errMessage)
        {
            logger.LogInfo(string.Format("Error occured Upload job {0}", job.Id));
            job.ErrorMessage = errMessage;
            job.Status = JobStatusEnum.Failed;
        }

        protected override void HandleDownloadJobCancelled(DownloadJob job)
        {
            logger.LogInfo(string.Format("Job {0} was cancelled", job.Id));
            job.Status = JobStatusEnum.Cancelled;
        }

        protected override void HandleDownloadJobFailed(DownloadJob job, string errorMessage)
        {
            logger.LogInfo(string.Format("Error occured. Download job {0}", job.Id));
            job.ErrorMessage = errorMessage;
            job.Status = JobStatusEnum.Failed;
        }

        /// <summary>
        /// Runs the base check first, then validates the caller's keys against the bucket, region,
        /// service URL and signature version kept in the snapshot's settings, with rules in the
        /// bucket allowed. The credentials must be a TS3AuthModelShort and the settings a
        /// TS3AuthSnapshotSettings, or a cast throws.
        /// </summary>
        protected override void ValidateSnapshotBeforeStartingDownloadJob(AuthModelBase credentialsBase, DataAccessLayer.Entities.Snapshot snapshot)
        {
            base.ValidateSnapshotBeforeStartingDownloadJob(credentialsBase, snapshot);
            var credentials = (TS3AuthModelShort)credentialsBase;
            var shortcutedModel = new TS3AuthModel();
            shortcutedModel.AccessKey = credentials.AccessKey;
            shortcutedModel.SecretKey = credentials.SecretKey;
            shortcutedModel.Bucket = ((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).BucketName;
            shortcutedModel.LoginRegion = ((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).LoginRegion;
            shortcutedModel.ServiceUrl = ((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).ServiceURL;
            shortcutedModel.SignatureVersion = ((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).SignatureVersion;

            validationManager.ValidateCredentialsAndThrow(shortcutedModel,
                new TS3ValidationParameters { AllowRulesInBucket = true }, logger);

            // If both keys equal the stored ones, the snapshot keeps its current settings row.
            if (((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).AccessKey == shortcutedModel.AccessKey && ((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).SecretKey == shortcutedModel.SecretKey)
            {
                return;//no updates required
            }

            // The new row takes the caller's keys and copies the bucket, region, service URL and
            // signature version from the current settings, so only the keys change.
            var newSettings = new TS3AuthSnapshotSettings
            {
                AccessKey = shortcutedModel.AccessKey,
                SecretKey = shortcutedModel.SecretKey,
                BucketName = shortcutedModel.Bucket,
                LoginRegion = shortcutedModel.LoginRegion,
                ServiceURL = ((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).ServiceURL,
                SignatureVersion = ((TS3AuthSnapshotSettings)snapshot.SnapshotSettings).SignatureVersion
            };
            var newUpdatedSettings = replicationUnitOfWork.AddAuthSnapshotSettings<TS3AuthSnapshotSettings>(newSettings);
            int newSnapshotSettingsId = newUpdatedSettings.Id;

            // The status check comes after the new settings row is added, so a deleting
            // snapshot still leaves that row stored while the snapshot itself is not updated.
            if (snapshot.SnapshotStatus == SnapshotStatusEnum.InProcessOfDeleting)
                throw new DALException(string.Format("Snapshot is not ready for modifications. Snapshot status: '{0}'", snapshot.SnapshotStatus));
            // The new id is set on the snapshot's existing settings object, and UpdateSnapshot
            // then saves the snapshot pointing at the new row.
            snapshot.SnapshotSettings.Id = newSnapshotSettingsId;
            replicationUnitOfWork.UpdateSnapshot(snapshot);
        }

        protected override void AdditionalOperationsBeforeStartRecoveryDownload(AuthModelBase credentials, IEnumerable<string> filePaths)
        {

        }

        protected override void AdditionalOperationsBeforeStartingUpload(AuthModelBase credentials, IEnumerable<string> filePathes)
        {

        }

        #endregion
    }
}
