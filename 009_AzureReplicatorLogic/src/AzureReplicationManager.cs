/*
 * Runs Azure Blob replication jobs on top of the generic replication manager. It builds upload,
 * download and change-tier requests from the stored snapshot settings, and it checks credentials
 * and blob tiers before jobs start. It also reacts to upload and download job events by updating
 * job and snapshot state through the unit-of-work objects. Upload progress flows from the uploader
 * through GetJoinedUploadProgressResponses, CheckAndProcessProgressChanged and
 * ProceedUploadItemRanges, which save per-item progress and the block ranges that
 * CreateUploadRequest later reads back. A loop started by the constructor wakes every 300 seconds
 * and moves due snapshots between Hot, Cool and Archive, using the AzureAccessTierLocation and
 * AzureLastRequestFromArchiveTime that the job handlers also write.
 */
#pragma warning disable 1591
 
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using CloudInteractionManager.AzureInteraction.Exceptions;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Azure;
using DataAccessLayer.Enums;
using DataAccessLayer.Exceptions;
using DataAccessLayer.Interfaces;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AzureReplicatorLogic.Interfaces;
using Microsoft.WindowsAzure.Storage.Blob;

namespace AzureReplicatorLogic
{
    /// <summary>
    /// Binds the generic manager to the Azure job, auth, snapshot, settings and browsing types, so
    /// the base class's casts and repository calls work on Azure entities.
    /// </summary>
    public class AzureReplicationManager :
            GenericReplicationManager<
                AzureUploadJob,
                AzureDownloadJob,
                AzureAuthModel,
                AzureAuthModel,
                AzureSnapshot,
                AzureAuthSnapshotSettings,
                AzureBrowsingParametersModel>
    {
        /// <summary>
        /// Looked up by replicator name in ResolveDependencies; the tier loop uses it to find
        /// snapshots whose access tier should change.
        /// </summary>
        protected IAzureAccessTierUnitOfWork azureAccessTierUnitOfWork;
        /// <summary>
        /// Reads a container's current standard blob tier and validates containers, blobs and paths
        /// against the storage account.
        /// </summary>
        protected IAzureValidationManager azureValidationManager;

        /// <summary>
        /// Threshold passed to GetAzureSnapshotToChangeAccessTier by the tier loop; a missing,
        /// unparsable or zero setting becomes 5.
        /// </summary>
        private int azureFileRestoreStayInDefault;

        /// <summary>
        /// Copied into the credentials before a recovery-mode download; left at 0 when the setting
        /// is missing or not an integer.
        /// </summary>
        private int azureDaysFromHotToCoolForRecoveryMode;
        /// <summary>
        /// Counterpart of the Hot-to-Cool value for the Cool-to-Archive step, with the same
        /// fallback to 0 when the setting can't be parsed.
        /// </summary>
        private int azureDaysFromCoolToArchiveForRecoveryMode;

        public AzureReplicationManager(ICloudReplicatorResolver resolver, IConfiguration config, ILog logger)
            : base(resolver, logger)
        {
            // The TryParse results are not checked; a failed parse writes 0 to the out field,
            // which is why only the zero test below decides the fallback.
            var tryParseStayInCool = int.TryParse(config["AzureFileRestoreStayInDefault"], out azureFileRestoreStayInDefault);
            var tryParseHotToCool = int.TryParse(config["AzureDaysFromHotToCoolForRecoveryMode"], out azureDaysFromHotToCoolForRecoveryMode);
            var tryParseCoolToArchive = int.TryParse(config["AzureDaysFromCoolToArchiveForRecoveryMode"], out azureDaysFromCoolToArchiveForRecoveryMode);
            // The task is created before the threshold is settled but started only at the end, so
            // the loop's first pass reads the final value.
            var taskProcessAccessTiersTransfer = new Task(ProcessAccessTiersTransfer);

            if (azureFileRestoreStayInDefault == 0)
            {
                //default value = 5 hours
                azureFileRestoreStayInDefault = 5;
            }

            
            // Starts the endless tier loop; it runs for the life of the process, and each
            // constructed manager starts its own loop.
            taskProcessAccessTiersTransfer.Start();
        }

        /// <summary>
        /// Runs the base resolution first, then adds the two Azure-only services registered under
        /// the same replicator name.
        /// </summary>
        protected override void ResolveDependencies(ICloudReplicatorResolver resolver)
        {
            base.ResolveDependencies(resolver);
            azureAccessTierUnitOfWork = resolver.GetServiceByName<IAzureAccessTierUnitOfWork>(GetReplicatorName());
            azureValidationManager = resolver.GetServiceByName<IAzureValidationManager>(GetReplicatorName());
        }

        protected override string GetReplicatorName()
        {
            // Key under which the resolver registers every Azure service this class fetches, so it
            // must match that registration.
            return "AzureReplicator";
        }

        /// <summary>
        /// The item name is the file name part of the path, the same name the tier loop validates
        /// as the blob name.
        /// </summary>
        protected override ReplicationItemChangeTierRequest CreateChangeTierRequest(AuthModelBase authModel, ReplicationItem ri, CancellationToken cancellationToken)
        {
            return new ReplicationItemChangeTierRequest()
            {
                AuthenticationSettings = authModel,
                FilePath = ri.Path,
                ItemName = FileHelper.GetFileName(ri.Path),
                CancellationToken = cancellationToken
            };
        }
        
        /// <summary>
        /// Builds an upload request from the snapshot settings and the block ranges already stored
        /// for the item, so a resumed upload knows which parts have block ids.
        /// </summary>
        protected override ReplicationItemUploadRequest CreateUploadRequest(UploadJobItem i, CancellationToken cancellationToken)
        {
            // The settings come from the job's snapshot rather than from caller credentials, so
            // the account key saved with the snapshot is used.
            var azureSnapshotSettings = (AzureAuthSnapshotSettings)(i.UploadJob.UploadSnapshot as AzureSnapshot)?.SnapshotSettings;
            var dict = new Dictionary<long, string>();
            foreach (var range in i.UploadJobItemRanges)
            {
                // Indexer assignment means a later range with the same part number replaces the
                // earlier block id instead of throwing.
                dict[range.PartNumber] = range.BlockId;
            }

            return new AzureReplicationItemUploadRequest()
            {
                AuthenticationSettings = new AzureAuthModel()
                {
                    AccountName = azureSnapshotSettings.AccountName,
                    AccountKey = azureSnapshotSettings.AccountKey,
                    ContainerName = azureSnapshotSettings.ContainerName,
                    LoginRegion = azureSnapshotSettings.LoginRegion,
                    DaysFromHotToCool = azureSnapshotSettings.DaysFromHotToCool ?? 1,
                    DaysFromCoolToArchive = azureSnapshotSettings.DaysFromCoolToArchive ?? 1
                },
                CancellationToken = cancellationToken,
                FilePath = i.ReplicationItem.Path,
                AzureUploadPartNumberAndBlockId = dict,
                PartSize = i.UploadChunkSizeBytes,
                JobMetaInfo = i.UploadJob?.Id.ToString()
            };
        }

        /// <summary>
        /// Asks the uploader about every item below 100 percent and returns the ones it refuses,
        /// while two result codes end the whole check.
        /// </summary>
        protected override List<UploadJobItem> FindInvalidUploads(UploadJob job)
        {
            var invalidUploadJobItems = new List<UploadJobItem>();
            var incompleteItems = job.UploadJobItems
                .Where(i => i.UploadProgressPercent != 100)
                .ToList();

            foreach (var uji in incompleteItems)
            {
                var uploadRequest = CreateUploadRequest(uji, job.CancellationTokenSource.Token);
                string errorMsg = null;
                // The returned code decides the outcome: 0 keeps the item, 3 becomes a general
                // exception, 4 a cancellation, and any other value marks the item invalid.
                var uploadCanBeAdded = uploader.CanUploadRequestBeAdded(uploadRequest, out errorMsg, job.CancellationTokenSource.Token);
                if (uploadCanBeAdded.Code == 3)
                {
                    // Thrown before the remaining items are checked, so items already collected as
                    // invalid are not returned.
                    throw new Exception(uploadCanBeAdded.Information);
                }

                if (uploadCanBeAdded.Code == 4)
                {
                    throw new TaskCanceledException(uploadCanBeAdded.Information);
                }

                if (uploadCanBeAdded.Code != 0)
                {
                    // Logs the whole result object, which holds both code and information, before
                    // the item is collected.
                    logger.LogError($"{nameof(FindInvalidUploads)}. Item: {uji.ReplicationItem.Path}. Upload id: {uji.UploadId}. Result: {uploadCanBeAdded}");
                    invalidUploadJobItems.Add(uji);
                }
            }

            return invalidUploadJobItems;
        }
        /// <summary>
        /// Handling JobCompleted event for upload job. Commiting
        /// </summary>
        /// <param name="job"></param>
        protected override void HandleUploadJobCompleted(UploadJob job)
        {
            // Runs once all uploads report done. It checks every item against the cloud, records
            // the container's tier, marks the job completed and drops the stored block ranges.
            logger.LogInfo($"{nameof(HandleUploadJobCompleted)}. All uploads for job {job.Id} completed. Checking if all items in Cloud");

            var allItemsAreUploaded = false;
            
            string reasonWhyFalse = null;
            try
            {
                var str = string.Empty;
                // reasonWhyFalse is filled through the ref argument when verification fails and
                // becomes the message of NotAllItemsUploaded below.
                allItemsAreUploaded = VerifyAllItemsAreUploaded(job, ref reasonWhyFalse);
                if (!string.IsNullOrEmpty(str))
                {
                    reasonWhyFalse = str;
                }
            }
            catch (Exception ex)
            {
                // The innermost message goes on the job while the outer one is logged; the job is
                // marked Failed before the exception is rethrown to the caller.
                var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(ex);
                logger.LogError("HandleUploadJobCompleted. Error while validating uploaded items. Message: " + ex.Message);
                job.ErrorMessage = innerMostException.Message;
                job.Status = JobStatusEnum.Failed;

                throw;
            }


            if (!allItemsAreUploaded)
            {
                job.Status = JobStatusEnum.Failed;
                // The job is marked Failed first, so the status is already set when this exception
                // reaches the caller.
                throw new NotAllItemsUploaded(reasonWhyFalse);
            }
            var azureSnapshotSettings = (AzureAuthSnapshotSettings)job.UploadSnapshot.SnapshotSettings;
            // With DaysFromHotToCool set to -2 the tier is inferred without a cloud call: Archive
            // if DaysFromCoolToArchive is also -2, otherwise Cool.
            if (azureSnapshotSettings.DaysFromHotToCool == -2)
            {
                azureSnapshotSettings.AzureAccessTierLocation = azureSnapshotSettings.DaysFromCoolToArchive == -2
                    ? AzureAccessTierLocationEnum.Archive
                    : AzureAccessTierLocationEnum.Cool;
            } else
            {
                // Blocks on the async tier lookup with Result, so any failure in it surfaces here
                // as an AggregateException.
                var tmp = azureValidationManager.GetStandardBlobTier(logger,
                    azureSnapshotSettings.AccountName,
                    azureSnapshotSettings.AccountKey,
                    azureSnapshotSettings.ContainerName,
                    azureSnapshotSettings.LoginRegion).Result;
                // A tier name that matches none of Hot, Cool or Archive is stored as None.
                azureSnapshotSettings.AzureAccessTierLocation = ConvertAccessTierModeToEnum(tmp);
            }
            
            // Settings are saved before the job fields change, so the recorded tier is stored even
            // if a later step throws.
            replicationUnitOfWork.UpdateSnapshotSettings(job.UploadSnapshot.SnapshotSettings);

            job.Progress = 100;
            // The snapshot location goes to Removing and the job is marked Completed only after
            // every item is confirmed in the cloud.
            job.UploadSnapshot.SnapshotLocation = SnapshotLocationEnum.Removing;
            job.Status = JobStatusEnum.Completed;

            //Clear all JobItemRanges
            foreach (var ji in job.UploadJobItems)
            {
                // Ranges are only needed to resume partial uploads, so they are cleared once the
                // job is complete.
                uploadJobUnitOfWork.ClearUploadJobItemRanges(ji);
            }
        }

        /// <summary>
        /// Builds credentials from the snapshot's account, container, region and day counts plus
        /// the caller's account key, validates them, and moves the snapshot to new settings if the
        /// key changed.
        /// </summary>
        protected override void ValidateSnapshotBeforeStartingDownloadJob(AuthModelBase credentialsBase, Snapshot snapshot)
        {
            base.ValidateSnapshotBeforeStartingDownloadJob(credentialsBase, snapshot);

            // Checked before any cast below, so a wrong credentials type gives a clear
            // ArgumentException instead of an InvalidCastException.
            if (!(credentialsBase is AzureAuthModel))
            {
                throw new ArgumentException("Incorrect credentials type. Expected: " + typeof(AzureAuthModel).Name +
                                            ".Actual: " + credentialsBase.GetType().Name);
            }

            var credentials = new AzureAuthModel
            {
                //Получим параметры из снапшота и ключ из credentialsBase
                AccountKey = ((AzureAuthModel) credentialsBase).AccountKey,
                AccountName = ((AzureAuthSnapshotSettings) snapshot.SnapshotSettings).AccountName,
                ContainerName = ((AzureAuthSnapshotSettings) snapshot.SnapshotSettings).ContainerName,
                LoginRegion = ((AzureAuthSnapshotSettings) snapshot.SnapshotSettings).LoginRegion,
                DaysFromHotToCool = ((AzureAuthSnapshotSettings) snapshot.SnapshotSettings).DaysFromHotToCool.Value,
                DaysFromCoolToArchive = ((AzureAuthSnapshotSettings) snapshot.SnapshotSettings).DaysFromCoolToArchive.Value
            };

            // Throws if the combined credentials are rejected, so the snapshot is only touched
            // after the key has been validated.
            validationManager.ValidateCredentialsAndThrow(credentials, new AzureValidationParams(), logger);

            // Only a key that differs from the stored one leads to new settings; an equal key
            // leaves the snapshot as it is.
            if (((AzureAuthSnapshotSettings) snapshot.SnapshotSettings).AccountKey != credentials.AccountKey)
            {
                var settingsWithNewCredentials = new AzureAuthSnapshotSettings
                {
                    ContainerName = credentials.ContainerName,
                    AccountName = credentials.AccountName,
                    AccountKey = credentials.AccountKey,
                    LoginRegion = credentials.LoginRegion,
                    DaysFromHotToCool = credentials.DaysFromHotToCool,
                    DaysFromCoolToArchive = credentials.DaysFromCoolToArchive,
                    AzureAccessTierLocation = ((AzureAuthSnapshotSettings)snapshot.SnapshotSettings).AzureAccessTierLocation,
                    AzureLastRequestFromArchiveTime = ((AzureAuthSnapshotSettings)snapshot.SnapshotSettings).AzureLastRequestFromArchiveTime
            }; //Перегенерация ключа вызывает необходимость создания нового снапшота с новыми параметрами
                // The new settings row is added before the status check, so a snapshot that is
                // being deleted still gets a settings record, but it is never linked to it.
                var newSettingsId = replicationUnitOfWork.AddAuthSnapshotSettings<AzureAuthSnapshotSettings>(settingsWithNewCredentials).Id;
                if(snapshot.SnapshotStatus == SnapshotStatusEnum.InProcessOfDeleting)
                {
                    throw new DALException(
                        $"Snapshot is not ready for modifications. Snapshot status: '{snapshot.SnapshotStatus}'");
                }

                // The id of the existing settings object is changed in place, and UpdateSnapshot
                // then saves the new link.
                snapshot.SnapshotSettings.Id = newSettingsId;

                replicationUnitOfWork.UpdateSnapshot(snapshot);
            }
        }

        /// <summary>
        /// Handling JobCancelled event for upload job. Commiting
        /// </summary>
        /// <param name="job"></param>
        protected override void HandleUploadJobCancelled(UploadJob job)
        {
            // Only the status changes here; items, ranges and snapshot settings are left as they
            // are.
            logger.LogInfo($"Upload job {job.Id} was cancelled");
            job.Status = JobStatusEnum.Cancelled;
        }

        /// <summary>
        /// Handling JobFailed event for upload job. Commiting
        /// </summary>
        /// <param name="job"></param>
        protected override void HandleUploadJobFailed(UploadJob job, string errorMessage)
        {
            logger.LogInfo($"Error occured Upload job {job.Id}");
            // The caller's message is stored as given, with nothing prepended or unwrapped.
            job.ErrorMessage = errorMessage;
            job.Status = JobStatusEnum.Failed;
        }


        /// <summary>
        /// Marks the download job as restored and stores the access tier
        /// that the container currently has in the cloud.
        /// </summary>
        /// <param name="job"></param>
        protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
        {
            // The cast assumes the job passed in is an AzureDownloadJob; any other job type throws
            // InvalidCastException.
            var azureDownloadJob = (AzureDownloadJob)job;
            var azureSnapshotSettings = (AzureAuthSnapshotSettings)job.DownloadSnapshot.SnapshotSettings;
            // Blocks on the cloud tier lookup, then saves the job and the settings separately, job
            // first.
            azureDownloadJob.AzureDownloadProgressState = Common.Models.Azure.AzureDownloadProgressState.RestoreFromAzure;
            var temp1 = azureValidationManager.GetStandardBlobTier(
                logger,
                azureSnapshotSettings.AccountName,
                azureSnapshotSettings.AccountKey,
                azureSnapshotSettings.ContainerName,
                azureSnapshotSettings.LoginRegion).Result;
            var temp2 = temp1;
            var temp3 = ConvertAccessTierModeToEnum(temp2);
            azureSnapshotSettings.AzureAccessTierLocation= temp3;
            // Saves the job's new progress state before the settings are written.
            downloadJobUnitOfWork.ModifyDownloadJob(azureDownloadJob);
            replicationUnitOfWork.UpdateSnapshotSettings(azureSnapshotSettings);
        }

        protected override void HandleDownloadJobCompleted(DownloadJob job)
        {
            // The cast assumes an AzureDownloadJob; the progress state is reset to
            // RestoreFromAzure when the job is marked Completed.
            var azureDownloadJob = (AzureDownloadJob) job;

            logger.LogInfo("All downloads for job {0} completed", azureDownloadJob.Id);
            azureDownloadJob.Status = JobStatusEnum.Completed;
            azureDownloadJob.AzureDownloadProgressState = Common.Models.Azure.AzureDownloadProgressState.RestoreFromAzure;
            downloadJobUnitOfWork.ModifyDownloadJob(azureDownloadJob);

            //Clear all JobItemRanges
            foreach (var ji in azureDownloadJob.DownloadJobItems)
            {
                // Stored download ranges only serve resuming, so they are removed for every item
                // once the job is complete.
                downloadJobUnitOfWork.ClearDownloadJobItemRanges(ji);
            }
        }

        protected override void HandleDownloadJobCancelled(DownloadJob job)
        {
            logger.LogInfo($"Job {job.Id} was cancelled");
            // Only the status changes; download ranges are kept, unlike in the completed handler.
            job.Status = JobStatusEnum.Cancelled;
        }

        protected override void HandleDownloadJobFailed(DownloadJob job, string errorMessage)
        {
            logger.LogInfo($"Error occured. Download job {job.Id}");
            job.ErrorMessage = errorMessage;
            // Stores the message and status on the job object without calling the unit of work in
            // this method.
            job.Status = JobStatusEnum.Failed;
        }
        /// <summary>
        /// When this method is called, download job is marked as completed with its restoring state,
        /// the time of the last request from archive is stored and the job is released
        /// </summary>
        /// <param name="job"></param>
        protected override void HandleDownloadJobCanNotBePerformed(DownloadJob job)
        {
            // Used when blobs must still be rehydrated. The job is closed as Completed at 100
            // percent with a Requested state, and the request time is recorded for the tier loop.
            logger.LogInfo("This job {0} still has not restored items", job.Id);
            var azureDownloadJob = (AzureDownloadJob)job;
            var azureSnapshotSettings = (AzureAuthSnapshotSettings)job.DownloadSnapshot.SnapshotSettings;

            // Completed here means the request was made, not that files arrived;
            // AzureDownloadProgressState tells the two cases apart.
            azureDownloadJob.Status = JobStatusEnum.Completed;
            azureDownloadJob.Progress = 100;
            // A snapshot recorded as in Archive is RequestedFromArchive. Any other location means
            // a rehydration from Cool is taken to be underway.
            azureDownloadJob.AzureDownloadProgressState = (azureSnapshotSettings.AzureAccessTierLocation == AzureAccessTierLocationEnum.Archive) ? Common.Models.Azure.AzureDownloadProgressState.RequestedFromArchive : Common.Models.Azure.AzureDownloadProgressState.RequestedFromCool;
            // The job is saved before the settings, so its Requested state is stored even if the
            // settings update fails.
            downloadJobUnitOfWork.ModifyDownloadJob(azureDownloadJob);

            //изменить время последнего запроса из архива, и перезаписать бд
            azureSnapshotSettings.AzureLastRequestFromArchiveTime = DateTime.Now;
            replicationUnitOfWork.UpdateSnapshotSettings(azureSnapshotSettings);
            //освободить текущую работу
            lock (currentlyExecutingJobsLock)
            {
                // Clears the slot for this job's runtime type under the shared lock, so another
                // job of the same type can start while rehydration goes on.
                currentlyExecutedJobs[azureDownloadJob.GetType()] = null;
            }
        }
        /// <summary>
        /// Create DownloadRequest for specified replication item and job
        /// </summary>
        /// <param name="j"></param>
        /// <param name="i"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected override ReplicationItemDownloadRequest CreateDownloadRequest(
            Job j,
            DownloadJobItem i,
            CancellationToken cancellationToken)
        {
            // Reads credentials from the item's own snapshot; a snapshot that is not an
            // AzureSnapshot ends in the ArgumentException below.
            if (i.DownloadJob.DownloadSnapshot is AzureSnapshot snapshot)
            {
                var azureSnapshotSettings = (AzureAuthSnapshotSettings)snapshot.SnapshotSettings;
                // Day counts are left out because a download only needs access to the container,
                // not the tier schedule.
                var authModel = new AzureAuthModel()
                {
                    ContainerName = azureSnapshotSettings.ContainerName,
                    AccountName = azureSnapshotSettings.AccountName,
                    AccountKey = azureSnapshotSettings.AccountKey,
                    LoginRegion = azureSnapshotSettings.LoginRegion
                };

                return new ReplicationItemDownloadRequest
                {
                    AuthenticationSettings = authModel,

                    CancellationToken = j.CancellationTokenSource.Token,
                    OriginalFilePath = i.ReplicationItem.Path,
                    DownloadToFilePath = i.ReplicationItem.Path,
                    DownloadedPartsNumbers = i.DownloadJobItemRanges.Select(r => r.PartNumber).ToList(),
                    PartSize = i.DownloadChunkSizeBytes,
                    FileSize = i.ReplicationItem.Size,
                    JobMetaInfo = j.Id.ToString()
                    
                };
            }

            // The message names AzureAuthModel, but the test above checks the snapshot type
            // AzureSnapshot.
            throw new ArgumentException("Snapshot is expected to be of type AzureAuthModel");
        }
        /// <summary>
        /// Задаёт учётным данным сроки перехода между уровнями доступа,
        /// настроенные для режима восстановления
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="filePaths"></param>
        protected override void AdditionalOperationsBeforeStartRecoveryDownload(
            AuthModelBase credentials,
            IEnumerable<string> filePaths)
        {
            // Only AzureAuthModel carries the day fields, so any other credentials type is
            // rejected before they are set.
            if (!(credentials is AzureAuthModel))
            {
                throw new ArgumentException($"Unexpected credentials type. Expected type: {typeof(AzureAuthModel)}. "
                                            + "Actual type: " + credentials.GetType().Name);
            }
            var castedCredentials = (AzureAuthModel)credentials;
            // Writes to the caller's credentials object itself, so the recovery day counts travel
            // with it into the rest of the download start.
            castedCredentials.DaysFromHotToCool = azureDaysFromHotToCoolForRecoveryMode;
            castedCredentials.DaysFromCoolToArchive = azureDaysFromCoolToArchiveForRecoveryMode;
            credentials = castedCredentials;


        }

        /// <summary>
        /// Before an upload, validates each target path in the container and reports every blob in
        /// Archive at once, since such blobs can't be overwritten.
        /// </summary>
        protected override void AdditionalOperationsBeforeStartingUpload(
            AuthModelBase credentials,
            IEnumerable<string> filePathes)
        {
            var idsOfItemsInArchive = new List<string>();
            var azureCredentials = credentials as AzureAuthModel;
            if (azureCredentials != null)
            {
                // Each path is checked one by one with a blocking Wait, so the check takes as long
                // as all the validations added together.
                foreach (var path in filePathes)
                {
                    try
                    {
                        azureValidationManager.ValidatePathWithContainerAndThrow(
                                logger,
                                azureCredentials.AccountName,
                                azureCredentials.AccountKey,
                                azureCredentials.ContainerName,
                                path,
                                azureCredentials.LoginRegion,
                                CancellationToken.None).
                            Wait();
                    }
                    catch (Exception ex)
                    {
                        // Wait wraps errors in an AggregateException, so the innermost exception
                        // is unwrapped and its exact type compared; any other failure is rethrown
                        // at once.
                        if (ErrorsHelper.GetInnerMostExceptionOrSelf(ex).GetType() == typeof(AzureOperationNotPermittedOnAnArchivedBlobException))
                        {
                            var name = FileHelper.GetFileName(path);
                            // The file name, not the full path, is collected, because it is the
                            // blob name shown to the user.
                            idsOfItemsInArchive.Add(name);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // Archived files are gathered first and reported together; for example, two
                // archived files give one error listing both names, separated by a comma.
                if (idsOfItemsInArchive.Any())
                {
                    var message = $"This operation is not permitted on an archived blob. Some blobs in container '{azureCredentials.ContainerName}' are in Archive Access Tier. Files: " +
                        StringHelper.IEnumerableToString(idsOfItemsInArchive, ", ");
                    throw new CredentialsValidationException(
                    new AzureCredentialsModelValidationResult(
                            CloudReplicatorValidationAndErrorCodes.AzureOperationNotPermittedOnAnArchivedBlob,
                            message), message);
                }
            }
            else
            {
                // Non-Azure credentials are rejected only after the type check fails, so no path
                // is validated for them.
                throw new ArgumentException($"Unexpected credentials type. Expected type: {typeof(AzureAuthModel)}. "
                                            + "Actual type: " + credentials.GetType().Name);
            }
        }
        /// <summary>
        /// Turns stored settings into credentials for cloud calls; the day counts are not copied
        /// because the callers here only need access to the account.
        /// </summary>
        protected override AuthModelBase ConvertSettings(SnapshotSettings snapshotSettingsBase)
        {
            if (snapshotSettingsBase is AzureAuthSnapshotSettings)
            {
                var azureSnapshotSettings = snapshotSettingsBase as AzureAuthSnapshotSettings;

                return new AzureAuthModel()
                {
                    AccountName = azureSnapshotSettings.AccountName,
                    AccountKey = azureSnapshotSettings.AccountKey,
                    ContainerName = azureSnapshotSettings.ContainerName,
                    LoginRegion = azureSnapshotSettings.LoginRegion
                };
            }

            throw new ArgumentException("Snapshot settings are expected to be of type AzureAuthSnapshotSettings");
        }

        /// <summary>
        /// Deletes the snapshot's blobs. The only error it passes on is a lost connection, as
        /// NoInternetConnectionException; every other exception is caught and dropped.
        /// </summary>
        protected override void RemoveSnapshotFromCloudSafe(Snapshot snapshot)
        {
            try
            {
                // A snapshot with no upload job raises DALException, which the catch below drops
                // unless it counts as a lost connection, so removal is skipped quietly.
                var azureUploadJob = uploadJobUnitOfWork.GetUploadJobBySnapshotId<AzureUploadJob>(snapshot.Id);

                if (azureUploadJob == null)
                {
                    throw new DALException($"Upload job by snapshot with id: {snapshot.Id} not found");
                }

                var authModelBase = ConvertSettings(((AzureSnapshot)snapshot).SnapshotSettings);

                // Blob names are the file names of the items, the same names used when blobs are
                // validated and tiers changed.
                var fileNames = snapshot.ReplicationItems.Select(i => FileHelper.GetFileName(i.Path)).ToList();
                cloudSnapshotRemover.RemoveSnapshotFromCloud(authModelBase, fileNames).Wait();
            }
            catch (Exception ex)
            {
                // Connection loss is told apart so the caller can react to it, while other
                // failures leave the snapshot in place with no error.
                if (ErrorsHelper.DetectConnectionLostException(ex))
                {
                    throw new NoInternetConnectionException(ErrorsHelper.GetInnerMostExceptionOrSelf(ex).Message);
                }
            }
        }

        protected override List<UploadItemResponse> GetJoinedUploadProgressResponses(UploadJob job, ref bool uploadJobError, ref bool uploadJobCancelled)
        {
            // Progress comes from the uploader keyed by file path; the join matches those keys to
            // job items case-insensitively by lower-casing both sides.
            var items = uploader.GetAllReplicationItemsProgresses();
            var joined = items.Join(job.UploadJobItems, o => o.Key.ToLower(), i => i.ReplicationItem.Path.ToLower(),
                                    (o, i) => new UploadItemResponse(o.Value, i));

            // The error flag looks only at joined responses, that is, items of this job.
            if (joined.Any(r => r.ResponsesList.Any(s => s.IsError)))
            {
                uploadJobError = true;
            }

            // The cancel flag scans every path the uploader tracks, not only the joined ones; both
            // flags are only ever set to true here.
            if (items.Values.Any(r => r.Any(s => s.IsCancelled)))
            {
                uploadJobCancelled = true;
            }

            return joined.ToList();
        }
        /// <summary>
        /// Some responses may be of this job type
        /// If response needs to be updated in DB save it in result list
        /// </summary>
        /// <param name="joined"></param>
        /// <returns></returns>
        protected override List<UploadItemResponse> CheckAndProcessProgressChanged(List<UploadItemResponse> joined)
        {
            // Returns the items whose responses reach or pass the stored percent, after writing
            // back chunk size and progress for items not yet sized.
            var result = new List<UploadItemResponse>();

            if (joined != null)
            {
                // The chunk size of the first item stands for the whole list; 0 means this batch
                // of items has not been sized in the database yet.
                long? chunkSize = joined
                    .Select(s => s.Item?.UploadChunkSizeBytes)
                    .First();

                if (chunkSize == 0)
                {
                    var anyStarted = joined.Select(s => s.ResponsesList).Any();

                    // When items are unsized, each gets the chunk size of its first response and
                    // its highest reported progress before being saved.
                    if (anyStarted)
                    {
                        // Under 10 items are saved one by one inside a single lock.
                        if (joined.Count < 10)
                        {
                            lock (databaseLocker)
                            {
                                //update chunk size even in that case
                                //because we may have already started uploading and we have start progress
                                joined.ForEach(e =>
                                {
                                    e.Item.UploadChunkSizeBytes = e.ResponsesList.First().ChunkSize;
                                    e.Item.UploadProgressPercent = e.ResponsesList.OrderByDescending(s => s.UploadProgress)
                                        .Select(s => s.UploadProgress)
                                        .First();

                                    uploadJobUnitOfWork.ModifyUploadJobItem(e.Item);
                                });
                            }
                        }
                        else
                        {
                            //need to restrict items in single context

                            var orderedList = joined.OrderBy(s => s.Item.Id).ToList();
                            // Larger lists are saved in batches of
                            // maxItemsRangeForDatabaseModifying ordered by Id; with 25 items and a
                            // batch of 10 the batches hold 10, 10 and 5.
                            if (orderedList.Any())
                            {
                                var selectedItemsPosition = 0;
                                var maxPositionsInsert = maxItemsRangeForDatabaseModifying;

                                do
                                {
                                    // Shrinks the last batch to the items left, so GetRange never
                                    // reads past the end of the list.
                                    if ((selectedItemsPosition + maxPositionsInsert) > orderedList.Count)
                                    {
                                        maxPositionsInsert = orderedList.Count - selectedItemsPosition;
                                    }

                                    var itemsToSave =
                                        orderedList.GetRange(selectedItemsPosition, maxPositionsInsert);

                                    itemsToSave.ForEach(e =>
                                    {
                                        e.Item.UploadChunkSizeBytes = e.ResponsesList.First().ChunkSize;
                                        e.Item.UploadProgressPercent = e.ResponsesList.OrderByDescending(s => s.UploadProgress)
                                            .Select(s => s.UploadProgress)
                                            .First();
                                    });

                                    lock (databaseLocker)
                                    {
                                        // Only the database write is locked, so the item fields
                                        // above are changed outside the lock.
                                        uploadJobUnitOfWork.ModifyUploadJobItem(itemsToSave.Select(s => s.Item).ToList());
                                    }

                                    //increment counters
                                    selectedItemsPosition += maxPositionsInsert;

                                } while (selectedItemsPosition < orderedList.Count);
                            }
                        }
                    }
                }
            }

            //Do not store processed responses again
            foreach (var responses in joined)
            {
                // Keeps an item when any response is at or above its stored percent; stored 40
                // with responses 30 and 55 is kept, stored 60 with the same responses is dropped.
                if (responses.ResponsesList.Any(s => s.UploadProgress >= responses.Item.UploadProgressPercent))
                {
                    result.Add(responses);
                }
            }

            if (result.Any())
            {
                result.ForEach(e =>
                {
                    // The stored percent then becomes the highest response, so the kept item from
                    // the example ends at 55.
                    e.Item.UploadProgressPercent =
                        e.ResponsesList.OrderBy(s => s.UploadProgress).Last().UploadProgress;
                });
            }

            return result;
        }

        /// <summary>
        /// Stores new block ranges per item. The ref list is replaced with a new, empty one after
        /// each item, so no range is saved for two items.
        /// </summary>
        protected override void ProceedUploadItemRanges(List<UploadItemResponse> progressChanged, ref List<ReplicationItemUploadResponse> uploadResponsesList)
        {
            foreach (var responses in progressChanged)
            {
                //mandatory converting
                //because don't want to add only responses with new range lengths differ from ranges from db
                uploadResponsesList.AddRange(ConvertToReplicationItemUploadResponse(responses));
                // The converted responses are added to whatever the list already holds, and all of
                // it is saved for this item.
                uploadJobUnitOfWork.AddUploadJobItemRanges(responses.Item, uploadResponsesList);

                uploadResponsesList = new List<ReplicationItemUploadResponse>();
            }
        }

        #region проверка access tier на облаке и трансфер в другое состояние
        /// <summary>
        /// Endless background loop that moves due snapshots between tiers; each pass is wrapped in
        /// a catch so one failure only logs and the next pass still runs.
        /// </summary>
        private async void ProcessAccessTiersTransfer()
        {
            while (true)
            {
                try
                {
                    //azureFileRestoreStayInDefault по умолчанию 5
                    var azureSnapshotsToChangeAccessTier = //все снапшоты, у которых
                                                           // в настройках последний раз получения из архива превысил 5 часов
                    azureAccessTierUnitOfWork.GetAzureSnapshotToChangeAccessTier(azureFileRestoreStayInDefault);
                    // Logs the selected snapshot ids on every pass, or <empty> when none are due.
                    logger.LogInfo($"The following Azure snapshots were found to change access tier: {StringHelper.IEnumerableToStringWithEmpty(azureSnapshotsToChangeAccessTier.Select(s => s.Id), "<empty>", ", ")}");
                    if(azureSnapshotsToChangeAccessTier.Any())
                    {
                        foreach (var s in azureSnapshotsToChangeAccessTier)
                        {
                            // A snapshot with any Running download job is skipped this pass, so
                            // tiers never change under an active download.
                            if(downloadJobUnitOfWork.GetDownloadJobsBySnapshotId(s.Id).All(sn=>sn.Status!=JobStatusEnum.Running))
                            {
                                var azureAuthModel = new AzureAuthModel()
                                {//для каждого снапшота называем имена аккаунта, ключ, имя контейнера
                                    AccountKey = ((AzureAuthSnapshotSettings)s.SnapshotSettings).AccountKey,
                                    AccountName = ((AzureAuthSnapshotSettings)s.SnapshotSettings).AccountName,
                                    ContainerName = ((AzureAuthSnapshotSettings)s.SnapshotSettings).ContainerName,
                                    LoginRegion = ((AzureAuthSnapshotSettings)s.SnapshotSettings).LoginRegion
                                };
                                // The tier change happens only if every blob of the snapshot is
                                // found; a single missing blob skips the snapshot until the next
                                // pass.
                                if (await ValidateItemsInCloud(azureAuthModel, s))//проходимся по каждому файлу
                                {
                                    var itemsToChangeTier = s.ReplicationItems.Select(ri => CreateChangeTierRequest(azureAuthModel, ri, CancellationToken.None)).ToList();
                                    var settings = (AzureAuthSnapshotSettings)s.SnapshotSettings;
                                    // With no pending archive request the snapshot moves one step
                                    // per pass, Hot to Cool or Cool to Archive; Archive and None
                                    // stay put, though the settings are still saved.
                                    if(settings.AzureLastRequestFromArchiveTime == null)
                                    {
                                        if (settings.AzureAccessTierLocation == AzureAccessTierLocationEnum.Hot)
                                        {
                                            uploader.ChangeAccessTier(itemsToChangeTier,
                                                AzureAccessTierLocationEnum.Cool.ToString());
                                            settings.AzureAccessTierLocation = AzureAccessTierLocationEnum.Cool;
                                        }
                                        else if (settings.AzureAccessTierLocation == AzureAccessTierLocationEnum.Cool)
                                        {
                                            uploader.ChangeAccessTier(itemsToChangeTier,
                                                AzureAccessTierLocationEnum.Archive.ToString());
                                            settings.AzureAccessTierLocation = AzureAccessTierLocationEnum.Archive;
                                        }
                                    } else
                                    {
                                        //определяем по правилам, в какой тир нам нужно вывести
                                        var snapDate = s.CreationDate;
                                        // After a rehydration request the target comes from the
                                        // age of the snapshot: with both day counts set, creation
                                        // plus DaysFromHotToCool plus DaysFromCoolToArchive
                                        // decides.
                                        var daysCool = settings.DaysFromCoolToArchive;
                                        var daysHot = settings.DaysFromHotToCool;

                                        //проверка и назначение
                                        if (snapDate.AddDays((int)(daysCool+daysHot)) < DateTime.Now)
                                        {
                                            uploader.ChangeAccessTier(itemsToChangeTier,
                                                StandardBlobTier.Archive.ToString());
                                            settings.AzureAccessTierLocation = AzureAccessTierLocationEnum.Archive;
                                        }
                                        else
                                        {
                                            uploader.ChangeAccessTier(itemsToChangeTier,
                                                StandardBlobTier.Cool.ToString());
                                            settings.AzureAccessTierLocation = AzureAccessTierLocationEnum.Cool;
                                        }
                                        // Clearing the request time sends the snapshot back to the
                                        // one-step rule on later passes.
                                        settings.AzureLastRequestFromArchiveTime = null;
                                    }
                                    // Saves the new tier so later passes and the download handlers
                                    // see where the blobs now are.
                                    replicationUnitOfWork.UpdateSnapshotSettings(settings);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError($"{nameof(AzureReplicationManager)}::{nameof(ProcessAccessTiersTransfer)}. Error: {ex.Message}");
                }

                // Waits 300 seconds between passes, including after a pass that failed.
                await Task.Delay(TimeSpan.FromSeconds(300));
            }
        }

        /// <summary>
        /// Checks each blob of the snapshot in order and stops at the first failure, logging it and
        /// returning false instead of throwing.
        /// </summary>
        private async Task<bool> ValidateItemsInCloud(AzureAuthModel azureAuthModel, AzureSnapshot s)
        {
            try
            {
                foreach (var item in s.ReplicationItems)
                {
                    await azureValidationManager.ValidateContainerAndBlobNameAndThrow(
                    logger,
                    azureAuthModel.AccountName,
                    azureAuthModel.AccountKey,
                    azureAuthModel.ContainerName,
                    FileHelper.GetFileName(item.Path),
                    azureAuthModel.LoginRegion,
                    CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
                return false;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Turns one item's responses into new range records, keeping only responses with a
        /// non-zero RangeLength and a part number not yet stored for the item.
        /// </summary>
        private List<ReplicationItemUploadResponse> ConvertToReplicationItemUploadResponse(
            UploadItemResponse uploadItemResponse)
        {
            var responses = new List<AzureUploadResponse>();
            foreach (var response in uploadItemResponse.ResponsesList)
            {
                var azureResponse = (AzureReplicationItemUploadResponse)response;
                // A zero RangeLength means no bytes were sent for that part, so there is nothing
                // to store; the name is used as it stands.
                var containsZeroLen = azureResponse.RangeLength != 0;
                var responseExists =
                    uploadItemResponse.Item.UploadJobItemRanges.All(s => s.PartNumber != response.PartNumber);
                if (containsZeroLen && responseExists)
                {
                    responses.Add(new AzureUploadResponse
                    {
                        PartNumber = azureResponse.PartNumber,
                        RangeStart = azureResponse.RangeStart,
                        RangeLength = azureResponse.RangeLength,
                        UploadProgress = azureResponse.UploadProgress,
                        BlockId = azureResponse.BlockId,
                        BlobName = azureResponse.BlobName
                    });
                }
            }

            // Copies the Azure responses into a list of the base response type that the
            // range-saving call takes.
            return new List<ReplicationItemUploadResponse>(responses);
        }


        /// <summary>
        /// Converts the blob tier name received from the cloud to the access tier location
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private DataAccessLayer.Enums.AzureAccessTierLocationEnum ConvertAccessTierModeToEnum(AzureStandartBlobTierModel model)
        {
            // Compares exact enum names with ordinal, case-sensitive string equality; any other
            // name, in other letter case as well, maps to None.
            if (model.StandartBlobTierName == AzureAccessTierLocationEnum.Hot.ToString())
            {
                return AzureAccessTierLocationEnum.Hot;
            }
            else if (model.StandartBlobTierName == AzureAccessTierLocationEnum.Cool.ToString())
            {
                return AzureAccessTierLocationEnum.Cool;
            }
            else if (model.StandartBlobTierName == AzureAccessTierLocationEnum.Archive.ToString())
            {
                return AzureAccessTierLocationEnum.Archive;
            }
            else
            {
                return AzureAccessTierLocationEnum.None;
            }
        }
    }
}
#pragma warning restore 1591
