/*
 * Supplies the BackBlaze B2 parts of the generic replication manager by overriding its hooks.
 * These build upload and download requests from a snapshot's stored settings, check which
 * unfinished uploads can still be resumed, set job status, progress and state at each end of a
 * job, and remove a snapshot's files from the bucket. The work goes through state inherited from
 * GenericReplicationManager: the uploader, the download job unit of work, the validation manager,
 * the cloud snapshot remover and the table of currently executed jobs with its lock. An upload job
 * is marked Completed only after VerifyAllItemsAreUploaded confirms every item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.BackBlaze;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.BackBaze;
using DataAccessLayer.Entities.BackBlaze;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;
using BackBlazeDownloadProgressState = Common.Models.BackBlaze.BackBlazeDownloadProgressState;

namespace BackBlazeReplicatorLogic
{
    /// <summary>
    /// Replication manager for BackBlaze B2. The credentials are rebuilt from the snapshot's stored
    /// account id, application key and bucket; an unfinished large file is resumed by its file id,
    /// kept as the item's upload id.
    /// </summary>
    public class BackBlazeManager : GenericReplicationManager<
        BackBlazeUploadJob,
        BackBlazeDownloadJob,
        BackBlazeAuthModel,
        BackBlazeAuthModel,
        BackBlazeSnapshot,
        BackBlazeAuthSnapshotSettings,
        BackBlazeBrowsingParametersModel>
    {
        public BackBlazeManager(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger)
        {
        }

        protected override string GetReplicatorName()
        {
            // This must equal the name BackBlazeReplicator uses to resolve its services,
            // nameof(BackBlazeReplicator), which is the same string.
            return "BackBlazeReplicator";
        }

        /// <summary>
        /// BackBlaze has no access tiers, so an empty request is returned.
        /// </summary>
        protected override ReplicationItemChangeTierRequest CreateChangeTierRequest(AuthModelBase authModelBase, ReplicationItem ri, CancellationToken cancellationToken)
        {
            return new ReplicationItemChangeTierRequest();
        }

        /// <summary>
        /// Credentials come from the upload snapshot's settings through ConvertSettings, so an
        /// upload keeps the account and bucket it was started with. UploadedPartsNumbers lists the
        /// part numbers recorded in the item's ranges, and UploadId carries the item's stored
        /// upload id.
        /// </summary>
        protected override ReplicationItemUploadRequest CreateUploadRequest(UploadJobItem i, CancellationToken cancellationToken)
        {
            return new ReplicationItemUploadRequest
            {
                AuthenticationSettings = ConvertSettings(i.UploadJob.UploadSnapshot.SnapshotSettings),
                CancellationToken = cancellationToken,
                FilePath = i.ReplicationItem.Path,
                UploadId = i.UploadId,
                UploadedPartsNumbers = i.UploadJobItemRanges.Select(r => r.PartNumber).ToList(),
                PartSize = i.UploadChunkSizeBytes,
                FileSize = i.ReplicationItem.Size,
                JobMetaInfo = i.UploadJob?.Id.ToString()
            };
        }

        /// <summary>
        /// Unfinished items with a file id are checked against the bucket's unfinished large files.
        /// No connection aborts the check with an exception, cancellation aborts it as a
        /// cancellation, and any other failed check marks just that item to be uploaded again.
        /// </summary>
        protected override List<UploadJobItem> FindInvalidUploads(UploadJob job)
        {
            var invalidUploads = new List<UploadJobItem>();
            // Finished items and items without an upload id are skipped, because only a started,
            // unfinished large file has anything to resume. ToList fixes the set of items before
            // the loop makes its network checks.
            foreach (var item in job.UploadJobItems.Where(i => i.UploadProgressPercent != 100 && !string.IsNullOrEmpty(i.UploadId)).ToList())
            {
                var uploadRequest = CreateUploadRequest(item, job.CancellationTokenSource.Token);
                string error = null;
                // Items are checked one after another, each with the job's own cancellation token.
                var result = uploader.CanUploadRequestBeAdded(uploadRequest, out error, job.CancellationTokenSource.Token);
                // A lost connection aborts the whole check instead of marking items invalid, so an
                // outage is not taken as every item's upload being broken.
                if (result.Code == (int)BackBlazeUploadRequestCheckResult.NoInternetConnection)
                {
                    throw new Exception(result.Information);
                }

                if (result.Code == (int)BackBlazeUploadRequestCheckResult.Cancelled)
                {
                    throw new TaskCanceledException(result.Information);
                }

                // Any code other than Ok affects only this item: the item is logged and returned
                // in the list.
                if (result.Code != (int)BackBlazeUploadRequestCheckResult.Ok)
                {
                    logger.LogError($"{nameof(FindInvalidUploads)}. Item: {item.ReplicationItem.Path}. Upload id: {item.UploadId}. Result: {result.Code}");
                    invalidUploads.Add(item);
                }
            }

            return invalidUploads;
        }

        /// <summary>
        /// The job is completed only after every item is found in the bucket; the snapshot is then
        /// recorded as present both locally and in the cloud.
        /// </summary>
        protected override void HandleUploadJobCompleted(UploadJob job)
        {
            logger.LogInfo($"{nameof(HandleUploadJobCompleted)}. All uploads for job {job.Id} completed. Checking if all items are in the bucket");
            bool allItemsUploaded;
            string notUploadedPath = null;
            try
            {
                // If the check returns false, notUploadedPath is filled by reference with the path
                // of an item that is missing.
                allItemsUploaded = VerifyAllItemsAreUploaded(job, ref notUploadedPath);
            }
            catch (Exception ex)
            {
                logger.LogError("HandleUploadJobCompleted. Error while validating uploaded items. Message: " + ex.Message);
                // The job takes the innermost exception's message and is marked Failed before the
                // exception is rethrown to the caller.
                job.ErrorMessage = ErrorsHelper.GetInnerMostExceptionOrSelf(ex).Message;
                job.Status = JobStatusEnum.Failed;
                throw;
            }

            if (!allItemsUploaded)
            {
                // Only the status changes here; the job's ErrorMessage stays as it was, and the
                // missing path travels in NotAllItemsUploaded.
                job.Status = JobStatusEnum.Failed;
                throw new NotAllItemsUploaded(notUploadedPath);
            }

            job.Progress = 100;
            job.UploadSnapshot.SnapshotLocation = SnapshotLocationEnum.Both;
            job.Status = JobStatusEnum.Completed;
        }

        protected override void HandleUploadJobCancelled(UploadJob job)
        {
            logger.LogInfo($"Upload job {job.Id} was cancelled");
            job.Status = JobStatusEnum.Cancelled;
        }

        protected override void HandleUploadJobFailed(UploadJob job, string errorMessage)
        {
            logger.LogInfo($"Error occured. Upload job {job.Id}");
            job.ErrorMessage = errorMessage;
            job.Status = JobStatusEnum.Failed;
        }

        /// <summary>
        /// The cast throws InvalidCastException for a job of another type. The state set here is
        /// what BackBlazeModelConverters shows as the progress state text.
        /// </summary>
        protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
        {
            ((BackBlazeDownloadJob)job).BackBlazeDownloadProgressState = BackBlazeDownloadProgressState.RestoreFromB2;
        }

        /// <summary>
        /// The completed job is saved before its item ranges are cleared.
        /// </summary>
        protected override void HandleDownloadJobCompleted(DownloadJob job)
        {
            var backBlazeJob = (BackBlazeDownloadJob)job;
            logger.LogInfo($"All downloads for job {backBlazeJob.Id} completed");
            backBlazeJob.Status = JobStatusEnum.Completed;
            backBlazeJob.BackBlazeDownloadProgressState = BackBlazeDownloadProgressState.RestoreFromB2;
            downloadJobUnitOfWork.ModifyDownloadJob(backBlazeJob);

            // Clearing empties DownloadJobItemRanges, which CreateDownloadRequest turns into
            // DownloadedPartsNumbers, so afterwards no part of these items counts as already
            // downloaded.
            foreach (var item in backBlazeJob.DownloadJobItems)
            {
                downloadJobUnitOfWork.ClearDownloadJobItemRanges(item);
            }
        }

        protected override void HandleDownloadJobCancelled(DownloadJob job)
        {
            logger.LogInfo($"Download job {job.Id} was cancelled");
            job.Status = JobStatusEnum.Cancelled;
        }

        protected override void HandleDownloadJobFailed(DownloadJob job, string errorMessage)
        {
            logger.LogInfo($"Error occured. Download job {job.Id}");
            job.ErrorMessage = errorMessage;
            job.Status = JobStatusEnum.Failed;
        }

        /// <summary>
        /// A job that cannot be performed is closed as Completed at 100% progress.
        /// </summary>
        protected override void HandleDownloadJobCanNotBePerformed(DownloadJob job)
        {
            var backBlazeJob = (BackBlazeDownloadJob)job;
            backBlazeJob.Status = JobStatusEnum.Completed;
            backBlazeJob.Progress = 100;
            backBlazeJob.BackBlazeDownloadProgressState = BackBlazeDownloadProgressState.Unknown;
            downloadJobUnitOfWork.ModifyDownloadJob(backBlazeJob);
            // The slot for this job's runtime type in currentlyExecutedJobs is set to null under
            // the shared lock, which frees it for another job of that type. The other end-of-job
            // handlers in this class leave the table alone.
            lock (currentlyExecutingJobsLock)
            {
                currentlyExecutedJobs[backBlazeJob.GetType()] = null;
            }
        }

        /// <summary>
        /// The file is downloaded back to its original path; parts already stored are skipped.
        /// </summary>
        protected override ReplicationItemDownloadRequest CreateDownloadRequest(Job job, DownloadJobItem i, CancellationToken cancellationToken)
        {
            // Only a BackBlazeSnapshot is accepted; any other snapshot, or none, ends in
            // ArgumentException. The cancellation token comes from the job's own source, not from
            // the cancellationToken parameter, and the file is written back to the path it was
            // replicated from.
            if (i.DownloadJob.DownloadSnapshot is BackBlazeSnapshot snapshot)
            {
                return new ReplicationItemDownloadRequest
                {
                    AuthenticationSettings = ConvertSettings(snapshot.SnapshotSettings),
                    CancellationToken = job.CancellationTokenSource.Token,
                    OriginalFilePath = i.ReplicationItem.Path,
                    DownloadToFilePath = i.ReplicationItem.Path,
                    DownloadedPartsNumbers = i.DownloadJobItemRanges.Select(r => r.PartNumber).ToList(),
                    PartSize = i.DownloadChunkSizeBytes,
                    FileSize = i.ReplicationItem.Size,
                    JobMetaInfo = job.Id.ToString()
                };
            }

            throw new ArgumentException("Snapshot is expected to be of type " + typeof(BackBlazeSnapshot).Name);
        }

        /// <summary>
        /// Left empty because BackBlaze adds no step before a recovery download starts.
        /// </summary>
        protected override void AdditionalOperationsBeforeStartRecoveryDownload(AuthModelBase credentials, IEnumerable<string> filePaths)
        {
        }

        /// <summary>
        /// Maps stored snapshot settings field by field to a BackBlazeAuthModel; settings of any
        /// other type, or null, throw ArgumentException. Upload requests, download requests and
        /// snapshot removal all get their credentials here.
        /// </summary>
        protected override AuthModelBase ConvertSettings(SnapshotSettings snapshotSettings)
        {
            if (snapshotSettings is BackBlazeAuthSnapshotSettings settings)
            {
                return new BackBlazeAuthModel
                {
                    AccountID = settings.AccountId,
                    ApplicationKey = settings.ApplicationKey,
                    BucketName = settings.BucketName
                };
            }

            throw new ArgumentException("Snapshot settings are expected to be of type " + typeof(BackBlazeAuthSnapshotSettings).Name);
        }

        /// <summary>
        /// Only a lost connection reaches the caller, as NoInternetConnectionException; any other
        /// failure is logged and swallowed.
        /// </summary>
        protected override void RemoveSnapshotFromCloudSafe(Snapshot snapshot)
        {
            try
            {
                var credentials = ConvertSettings(snapshot.SnapshotSettings);
                // The remover receives only file names, each taken from an item's path.
                var fileNames = snapshot.ReplicationItems.Select(i => FileHelper.GetFileName(i.Path)).ToList();
                // Wait blocks until the removal task ends and wraps its failure in
                // AggregateException, which is why the catch looks at the innermost exception.
                cloudSnapshotRemover.RemoveSnapshotFromCloud(credentials, fileNames).Wait();
            }
            catch (Exception e)
            {
                if (ErrorsHelper.DetectConnectionLostException(e))
                {
                    throw new NoInternetConnectionException(ErrorsHelper.GetInnerMostExceptionOrSelf(e).Message);
                }

                logger.LogError($"{nameof(RemoveSnapshotFromCloudSafe)} failed. Snapshot id: {snapshot.Id}. Message: {ErrorsHelper.GetInnerMostExceptionOrSelf(e).Message}");
            }
        }

        /// <summary>
        /// Left empty because BackBlaze adds no step before an upload starts.
        /// </summary>
        protected override void AdditionalOperationsBeforeStartingUpload(AuthModelBase credentials, IEnumerable<string> filePathes)
        {
        }

        /// <summary>
        /// The caller's account id and key are checked against the snapshot's bucket; lifecycle
        /// rules in the bucket are allowed for downloads.
        /// </summary>
        protected override void ValidateSnapshotBeforeStartingDownloadJob(AuthModelBase credentialsBase, Snapshot snapshot)
        {
            // The base checks run first. The casts below throw InvalidCastException for
            // credentials or settings that are not BackBlaze ones.
            base.ValidateSnapshotBeforeStartingDownloadJob(credentialsBase, snapshot);
            var credentials = (BackBlazeAuthModel)credentialsBase;
            var settings = (BackBlazeAuthSnapshotSettings)snapshot.SnapshotSettings;
            // The bucket comes from the snapshot, not from the caller. The caller's account id and
            // key are therefore checked against the bucket the snapshot was uploaded to.
            var snapshotCredentials = new BackBlazeAuthModel
            {
                AccountID = credentials.AccountID,
                ApplicationKey = credentials.ApplicationKey,
                BucketName = settings.BucketName
            };
            validationManager.ValidateCredentialsAndThrow(snapshotCredentials, new BackBlazeValidationParams { AllowRulesInBucket = true }, logger);
        }
    }
}
