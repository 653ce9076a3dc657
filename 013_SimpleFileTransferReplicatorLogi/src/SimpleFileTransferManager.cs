/*
 * Specializes the generic replication manager for transfers to and from a file storage path,
 * turning snapshot settings into upload and download requests for the inherited uploader and
 * downloader. Progress reported by those workers is matched to job items by path, stored on the
 * items, and written in batches as part ranges through the upload and download unit-of-work
 * objects, so interrupted transfers can resume from recorded parts. The download loop takes one
 * queued job at a time under downloadQueueLocker and records it in currentlyExecutedJobs under
 * currentlyExecutingJobsLock. It then polls the downloader until the job completes, is cancelled
 * or fails. Handler overrides set the final status, and every exit path of the loop clears the
 * executing-job slot again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.SimpleFileTransfer;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.SimpleFileTransfer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;
using SimpleFileTransferDownloadProgressState = Common.Models.SimpleFileTransfer.SimpleFileTransferDownloadProgressState;

namespace SimpleFileTransferReplicatorLogic
{
    /// <summary>
    /// The type arguments fix the upload and download job types and the snapshot and settings
    /// types, and use SimpleFileTransferAuthModel for both auth model slots; the overrides below
    /// cast to these concrete types.
    /// </summary>
    public class
        SimpleFileTransferManager : GenericReplicationManager<SimpleFileTransferUploadJob,
            SimpleFileTransferDownloadJob,
            SimpleFileTransferAuthModel,
            SimpleFileTransferAuthModel, SimpleFileTransferSnapshot, SimpleFileTransferAuthSnapshotSettings,
            SimpleFileTransferBrowsingParametersModel>
    {
        /// <summary>
        /// The logger is passed to the base and also assigned to this.logger, which every log call
        /// below goes through.
        /// </summary>
        public SimpleFileTransferManager(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger)
        {
            this.logger = logger;
        }

        protected override string GetReplicatorName()
        {
            return "SimpleFileTransferReplicator";
        }

        /// <summary>
        /// Returns a request with no properties set and ignores all arguments, so this replicator
        /// supplies no tier data.
        /// </summary>
        protected override ReplicationItemChangeTierRequest CreateChangeTierRequest(AuthModelBase authModelBase,
            ReplicationItem ri, CancellationToken cancellationToken)
        {
            return new ReplicationItemChangeTierRequest();
        }

        /// <summary>
        /// Joins the uploader's progress dictionary, keyed by file path, with the job's items on
        /// lowercased paths, so matching ignores case: key "C:\Data\A.bin" pairs with item path
        /// "c:\data\a.bin". Items without a progress entry, and entries without an item, drop out
        /// of the result. The ref flags are only ever set to true and never reset, so the caller's
        /// starting values carry through.
        /// </summary>
        protected override List<UploadItemResponse> GetJoinedUploadProgressResponses(UploadJob job,
            ref bool uploadJobError, ref bool uploadJobCancelled)
        {
            var currentTasksProgresses = uploader.GetAllReplicationItemsProgresses();
            var progresses = currentTasksProgresses.Join(job.UploadJobItems, o => o.Key.ToLower()
                , i => i.ReplicationItem.Path.ToLower()
                , (o, i) => new
                {
                    i,
                    o
                }).Select(o => new UploadItemResponse(o.o.Value, o.i)).ToList();
            if (progresses.Any(r => r.ResponsesList.Any(s => s.IsError)))
            {
                uploadJobError = true;
            }

            // Cancellation is checked over every progress entry the uploader reports, including
            // entries that matched no item of this job.
            if (currentTasksProgresses.Values.Any(r => r.Any(s => s.IsCancelled)))
            {
                uploadJobCancelled = true;
            }

            return progresses;
        }

        protected override List<UploadItemResponse> CheckAndProcessProgressChanged(
            List<UploadItemResponse> joined)
        {
            var progressChanged = new List<UploadItemResponse>();
            if (joined != null)
            {
                // Takes the chunk size of the first joined item only, or null when that item is
                // null; First throws on an empty list, so joined must hold at least one entry
                // here.
                var firstUploadChunkValue = joined.Select(s => s.Item?.UploadChunkSizeBytes).First();
                // When the first item has no chunk size stored yet (0), every joined item gets the
                // ChunkSize of its first response and is persisted right away, so later resumes
                // send the right part size.
                if (firstUploadChunkValue == 0)
                {
                    if (joined.Select(s => s.ResponsesList).Any())
                    {
                        joined.ForEach(e =>
                        {
                            e.Item.UploadChunkSizeBytes = e.ResponsesList.First().ChunkSize;
                            uploadJobUnitOfWork.ModifyUploadJobItem(e.Item);
                        });
                    }
                }
            }

            foreach (var responses in joined)
            {
                // An item counts as changed when any response reaches or exceeds its stored
                // percent, so equal progress is included: with 40 stored, a response at 40 still
                // selects it.
                if (responses.ResponsesList.Any(s => s.UploadProgress >= responses.Item.UploadProgressPercent))
                {
                    progressChanged.Add(responses);
                }
            }

            if (progressChanged.Any())
            {
                // The stored percent becomes the highest reported progress (ascending order, last
                // element): responses 20, 55 and 35 give 55. This sets the value on the item only
                // and does not write it to the database.
                progressChanged.ForEach(e => { e.Item.UploadProgressPercent = e.ResponsesList.OrderBy(s => s.UploadProgress).Last().UploadProgress; });
            }

            return progressChanged;
        }

        /// <summary>
        /// Runs forever on its own thread and handles one download job at a time: dequeue, register
        /// as executing, check with the downloader, enqueue its requests, then poll progress until
        /// a terminal state is reached. An exception inside one job marks that job failed, and the
        /// loop then goes on to the next job.
        /// </summary>
        protected override void ProcessDownloadQueue()
        {
            while (true)
            {
                SimpleFileTransferDownloadJob positionJob = null;
                // The queue is shared with the code that adds jobs, so it is only read and
                // dequeued under downloadQueueLocker.
                lock (downloadQueueLocker)
                {
                    if (downloadJobs.Any())
                    {
                        positionJob = downloadJobs.Dequeue();
                    }
                }

                if (positionJob == null)
                {
                    // When the queue is empty, the thread blocks for one second before it checks
                    // again.
                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                    continue;
                }

                try
                {
                    // The buffer of unsaved range responses lives outside the polling loop. Parts
                    // gathered in one pass can therefore be written together with parts from later
                    // passes.
                    object syncLock = new object();
                    DownloadAdditionCheckResult downloadResult = null;
                    var responsesList = new List<ReplicationItemDownloadResponse>();
                    lock (currentlyExecutingJobsLock)
                    {
                        // The executing-job table holds one slot per job type, and each terminal
                        // path below sets it back to null.
                        currentlyExecutedJobs[positionJob.GetType()] = positionJob;
                    }

                    positionJob.Status = JobStatusEnum.Running;
                    downloadJobUnitOfWork.ModifyDownloadJob(positionJob);
                    // The total byte count weights each item's share when the overall job progress
                    // is computed below.
                    var jobTotalBytes = positionJob.DownloadJobItems.Sum(i => i.ReplicationItem.Size);
                    // Define the downloader and add it to the list of active downloaders
                    var downloadRequests = new List<ReplicationItemDownloadRequest>();
                    foreach (var i in positionJob.DownloadJobItems)
                    {
                        // CancellationToken.None is passed, but CreateDownloadRequest uses the
                        // job's own CancellationTokenSource token, so cancelling the job still
                        // reaches the downloader.
                        downloadRequests.Add(CreateDownloadRequest(positionJob, i, CancellationToken.None));
                    }

                    try
                    {
                        // If the admission check throws, the job is marked failed and saved here,
                        // and the rethrow sends it to the outer catch, which logs it and saves the
                        // failed status again.
                        downloadResult = downloader.CanDownloadRequestBeAdded(downloadRequests);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(
                            $"{nameof(ProcessDownloadQueue)}. Error occured. Failing job: {positionJob.Id}. Error: {e.Message}");
                        positionJob.ErrorMessage = e.Message;
                        positionJob.Status = JobStatusEnum.Failed;
                        downloadJobUnitOfWork.ModifyDownloadJob(positionJob);

                        throw;
                    }

                    // Only an Ok result starts the transfer; any other code goes to
                    // HandleDownloadJobCanNotBePerformed.
                    if (downloadResult.Code == DownloadAdditionCheckResultCode.Ok)
                    {
                        HandleDownloadJobCanBePerfomed(positionJob);

                        // Enqueue download requests
                        downloader.EnqueueReplicationItems(downloadRequests);


                        // Wait till all files are downloaded
                        bool downloadCompleted = false;
                        bool downloadCancelled = false;
                        bool downloadError = false;
                        do
                        {
                            // Each pass reads the downloader's progress for all items and keeps
                            // only the entries that join to this job's items.
                            var progressResponsesDictionary = downloader.GetReplicationItemsProgress();
                            List<DownloadItemResponse> joined =
                                JoinDownloadProgressResponses(progressResponsesDictionary, positionJob);

                            if (joined.SelectMany(r => r.Responses).Any(r => r.IsError))
                            {
                                downloadError = true;
                            }

                            if (joined.SelectMany(r => r.Responses).Any(r => r.IsCancelled))
                            {
                                downloadCancelled = true;
                            }

                            if (!downloadCancelled && !downloadError)
                            {
                                // With no matching progress yet, the loop waits one second;
                                // continue jumps to the while condition, which is still true
                                // because no flag has been set.
                                if (!joined.Any())
                                {
                                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                                    continue;
                                }

                                // The base method selects which joined items have new progress
                                // worth recording.
                                var progressChanged = FilterResponsesWithChangedProgress(joined);

                                if (progressChanged.Any())
                                {
                                    // Update item progress always
                                    progressChanged.ForEach(e =>
                                    {
                                        // The item's percent is taken from its last response.
                                        e.Item.DownloadProgressPercent = e.LastResponse.ProgressPercent;
                                    });

                                    // And also try to update chunk length
                                    List<DownloadItemResponse> chunkSizeComputedResponses = progressChanged
                                        .Where(e => e.Item.DownloadChunkSizeBytes == 0)
                                        .ToList();
                                    // Chunk sizes are filled only where none is stored yet (0),
                                    // using the last response's RangeLength. Only those items are
                                    // saved in the next step, because percents for the other items
                                    // are written by WriteDownloadProgressToDb.
                                    chunkSizeComputedResponses.ForEach(e =>
                                    {
                                        e.Item.DownloadChunkSizeBytes = e.LastResponse.RangeLength;
                                    });

                                    // Write obtained parameters and ranges of already downloaded file chunks into the db
                                    chunkSizeComputedResponses.ForEach(e =>
                                    {
                                        downloadJobUnitOfWork.ModifyDownloadJobItem(e.Item);
                                    });

                                    // Only parts not already in the item's saved ranges are
                                    // converted. The buffer is written once it holds more than 10
                                    // entries or any entry shows 100. For example, with 4 new
                                    // parts per pass it is written on the third pass, at 12
                                    // entries. The whole buffer, which can hold parts of earlier
                                    // items, is passed with the item being processed at that
                                    // moment, and then it is replaced by an empty list.
                                    lock (syncLock)
                                    {
                                        foreach (var response in progressChanged)
                                        {
                                            var uploadItemResponses =
                                                ConvertToReplicationItemDownloadResponse(response);
                                            responsesList.AddRange(uploadItemResponses);

                                            // Каждые 10 ответов мы будем обновлять БД.
                                            // Не будем записывать в БД каждый ответ для того чтобы снизить нагрузку на БД.
                                            if (responsesList.Count <= 10 &&
                                                // ReSharper disable once AccessToModifiedClosure
                                                responsesList.All(s => s.DownloadProgress != 100))
                                            {
                                                continue;
                                            }

                                            downloadJobUnitOfWork.AddDownloadJobItemRanges(response.Item,
                                                responsesList);
                                            responsesList = new List<ReplicationItemDownloadResponse>();
                                        }
                                    }

                                    // Calculate new overall job progress
                                    var jobCurrentBytes = positionJob.DownloadJobItems
                                        .Select(i => i.ReplicationItem.Size * i.DownloadProgressPercent / 100)
                                        .Sum();
                                    // An empty job (total size 0) counts as fully done, which also
                                    // keeps the division below from dividing by zero.
                                    double currentJobProgress = 100;
                                    if (jobTotalBytes != 0)
                                    {
                                        // Each item contributes its size times its percent over
                                        // 100, and the sum over the total size, times 100, gives
                                        // the job percent.
                                        currentJobProgress = jobCurrentBytes / jobTotalBytes * 100;
                                    }

                                    // The new progress is written together with the items that
                                    // changed, in a single unit-of-work call.
                                    positionJob.Progress = currentJobProgress;

                                    // Write download progress to the db.
                                    downloadJobUnitOfWork.WriteDownloadProgressToDb(positionJob,
                                        progressChanged.Select(e => e.Item));

                                    // Check whether any items have been restored
                                    var restoredReplicationItemsNum = progressChanged.ToList().Where(pc =>
                                            pc.Item.DownloadProgressPercent == 100)
                                        .Select(e => e.Item.ReplicationItem).ToList()
                                        .Any();
                                }

                                // Calculate if the job is completed
                                downloadCompleted = positionJob.DownloadJobItems.All(e => e.DownloadProgressPercent == 100);
                            }

                            // Handle errors if any
                            if (downloadError)
                            {
                                // The error message is built from the joined responses of the pass
                                // that found the error, before the job is marked failed.
                                string errorMessage = CreateErrorMessageOnDownloadJobFailed(joined);
                                HandleDownloadJobFailed(positionJob, errorMessage);
                            }

                            if (downloadCancelled)
                            {
                                HandleDownloadJobCancelled(positionJob);
                            }

                            if (downloadCompleted)
                            {
                                HandleDownloadJobCompleted(positionJob);
                            }

                            // For any terminal state, the job is saved once and its executing slot
                            // is released, which ends the do-while.
                            if (downloadCompleted || downloadCancelled || downloadError)
                            {
                                downloadJobUnitOfWork.ModifyDownloadJob(positionJob);
                                lock (currentlyExecutingJobsLock)
                                {
                                    currentlyExecutedJobs[positionJob.GetType()] = null;
                                }
                            }
                        } while (!downloadCompleted && !downloadCancelled && !downloadError);
                    }
                    else
                    {
                        // The handler marks the job completed, saves it and clears the executing
                        // slot itself; the lock below clears that slot again.
                        HandleDownloadJobCanNotBePerformed(positionJob);
                        lock (currentlyExecutingJobsLock)
                        {
                            currentlyExecutedJobs[positionJob.GetType()] = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Logs the exception type and message plus up to two levels of inner messages,
                    // then marks the job failed, saves it and frees its slot. positionJob is never
                    // null here, because the try starts only after the null check.
                    logger.LogError(
                        "ProcessDownloadQueue. Something wrong happened. Type: " + e.GetType().Name + ". Error: " +
                        e.Message);
                    if (e.InnerException != null)
                    {
                        logger.LogError(e.InnerException.Message);
                        if (e.InnerException.InnerException != null)
                        {
                            logger.LogError("Inner exception messsage: " + e.InnerException.InnerException.Message);
                        }
                    }

                    logger.LogError(
                        $"Failing job {positionJob.Id}");
                    positionJob.Status = JobStatusEnum.Failed;
                    downloadJobUnitOfWork.ModifyDownloadJob(positionJob);
                    lock (currentlyExecutingJobsLock)
                    {
                        currentlyExecutedJobs[positionJob.GetType()] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first non-empty error message reported for each path and joins these with ",
        /// ".
        /// </summary>
        protected string CreateErrorMessageOnUploadJobFailed(
            Dictionary<string, List<BaseReplicationItemUploadResponse>> uploadResponses)
        {
            return
                StringHelper.IEnumerableToString(
                    uploadResponses.Values.Select(r =>
                        r.Select(s => s.ErrorMessage).FirstOrDefault(s => !string.IsNullOrEmpty(s))), ", ");
        }

        /// <summary>
        /// Builds the request from the job's snapshot settings and passes the already uploaded part
        /// numbers and the stored chunk size, so the uploader can skip finished parts. The snapshot
        /// must be a SimpleFileTransferSnapshot with SimpleFileTransferAuthSnapshotSettings;
        /// otherwise the as-cast gives null and the SnapshotSettings access throws.
        /// </summary>
        protected override ReplicationItemUploadRequest CreateUploadRequest(UploadJobItem i,
            CancellationToken cancellationToken)

        {
            SimpleFileTransferAuthSnapshotSettings settings =
                (SimpleFileTransferAuthSnapshotSettings) ((i.UploadJob.UploadSnapshot as SimpleFileTransferSnapshot)
                .SnapshotSettings);
            return new ReplicationItemUploadRequest()
            {
                AuthenticationSettings = new SimpleFileTransferAuthModel()
                {
                    Login = settings.Login,
                    Password = settings.Password,
                    DiskMarkGuid = settings.DiskMarkGuid,
                    DiskMarkTxt = settings.DiskMarkText,
                    FilePath = settings.FileStoragePath
                },
                CancellationToken = cancellationToken,
                FilePath = i.ReplicationItem.Path,
                UploadId = i.UploadId,
                UploadedPartsNumbers =
                    i.UploadJobItemRanges.Select(r => r.PartNumber).ToList(),
                PartSize = i.UploadChunkSizeBytes,
                FileSize = i.ReplicationItem.Size,
                JobMetaInfo = i.UploadJob?.Id.ToString()
            };
        }

        /// <summary>
        /// For each item below 100 percent, rebuilds its request and asks the uploader whether it
        /// can still be accepted. Any result code other than Ok is logged and adds the item to the
        /// list of items to upload again. Finished items are not checked.
        /// </summary>
        protected override List<UploadJobItem> FindInvalidUploads(UploadJob job)
        {
            List<UploadJobItem> toReupload = new List<UploadJobItem>();
            foreach (var i in job.UploadJobItems.Where(i => i.UploadProgressPercent != 100).ToList())
            {
                var request = CreateUploadRequest(i, job.CancellationTokenSource.Token);
                string err = null;
                UploadAdditionCheckResult checkResult =
                    uploader.CanUploadRequestBeAdded(request, out err, job.CancellationTokenSource.Token);
                if (checkResult.Code != (int)SimpleFileTransferUploadRequestCheckResult.Ok)
                {
                    logger.LogError($"FindInvalidUploads. Item: {i.ReplicationItem.Path}. Upload id: {i.UploadId}. Result: {checkResult}");
                    toReupload.Add(i);
                }
            }

            return toReupload;
        }

        /// <summary>
        /// Before the job is marked completed, the uploaded items are verified. An exception sets
        /// the job to failed with its message and rethrows. A false result sets it to failed and
        /// throws NotAllItemsUploaded with the verifier's message. On success the snapshot is
        /// marked as in the cloud and each item's ranges are cleared, because they only serve
        /// resuming.
        /// </summary>
        protected override void HandleUploadJobCompleted(UploadJob job)
        {
            logger.LogInfo($"All uploads for job {job.Id} completed. Checking if all items are uploaded");

            bool res = true;
            string err = null;
            try
            {
                res = VerifyAllItemsAreUploaded(job, ref err);
            }
            catch (Exception e)
            {
                job.ErrorMessage = e.Message;
                job.Status = JobStatusEnum.Failed;
                logger.LogError("Error while validating uploaded items. Message: " + e.Message);
                throw;
            }

            if (!res)
            {
                job.Status = JobStatusEnum.Failed;
                throw new NotAllItemsUploaded(err);
            }

            job.Progress = 100;
            job.UploadSnapshot.SnapshotLocation = SnapshotLocationEnum.Cloud;
            job.Status = JobStatusEnum.Completed;
            foreach (var i in job.UploadJobItems)
            {
                uploadJobUnitOfWork.ClearUploadJobItemRanges(i);
            }
        }

        /// <summary>
        /// Only the log and status change here; saving the job is left to the caller.
        /// </summary>
        protected override void HandleUploadJobCancelled(UploadJob job)
        {
            logger.LogInfo($"Upload job {job.Id} was cancelled");
            job.Status = JobStatusEnum.Cancelled;
        }

        /// <summary>
        /// The cast throws InvalidCastException for any job that is not a
        /// SimpleFileTransferDownloadJob.
        /// </summary>
        protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
        {
            // job is casted to SimpleFileTransferDownloadJob
            ((SimpleFileTransferDownloadJob) job).SimpleFileTransferDownloadProgressState =
                SimpleFileTransferDownloadProgressState.RestoreFromDisk;
        }

        /// <summary>
        /// Saves the completed job first and then clears each item's recorded ranges, which are no
        /// longer needed for resuming.
        /// </summary>
        protected override void HandleDownloadJobCompleted(DownloadJob job)
        {
            logger.LogInfo("All downloads for job {0} completed", job.Id);

            var j = (SimpleFileTransferDownloadJob) job;
            j.Status = JobStatusEnum.Completed;
            j.SimpleFileTransferDownloadProgressState =
                SimpleFileTransferDownloadProgressState.RestoreFromDisk;
            downloadJobUnitOfWork.ModifyDownloadJob(j);
            foreach (var i in j.DownloadJobItems)
            {
                downloadJobUnitOfWork.ClearDownloadJobItemRanges(i);
            }
        }

        protected override void HandleDownloadJobCancelled(DownloadJob job)
        {
            logger.LogInfo($"Job {job.Id} was cancelled");
            job.Status = JobStatusEnum.Cancelled;
        }

        /// <summary>
        /// A job the downloader refuses is closed as Completed with progress 100, not as Failed. It
        /// is then saved and its executing slot is freed.
        /// </summary>
        protected override void HandleDownloadJobCanNotBePerformed(DownloadJob job)
        {
            logger.LogInfo("This job {0} still has not restored items", job.Id);

            var j = (SimpleFileTransferDownloadJob) job;
            j.Status = JobStatusEnum.Completed;
            j.Progress = 100;
            j.SimpleFileTransferDownloadProgressState =
                SimpleFileTransferDownloadProgressState.RestoreFromDisk;
            downloadJobUnitOfWork.ModifyDownloadJob(j);
            lock (currentlyExecutingJobsLock)
            {
                currentlyExecutedJobs[j.GetType()] = null;
            }
        }

        /// <summary>
        /// Reads the DiskMarkIdentifier.json mark under the credentials' storage path and creates
        /// one if it cannot be read. Its guid and text are copied into the credentials, so the
        /// requests that follow carry the mark.
        /// </summary>
        protected override void AdditionalOperationsBeforeStartRecoveryDownload(AuthModelBase credentials,
            IEnumerable<string> filePaths)
        {
            var c = (SimpleFileTransferAuthModel) credentials;
            logger.LogInfo($"Creating disk mark on path {c.FilePath}");
            var diskMark = DiskMarkOperationsHelper.ReadDiskMarkSafe(FileHelper.Combine(c.FilePath, "DiskMarkIdentifier.json"));

            if (diskMark == null)
            {
                diskMark = DiskMarkOperationsHelper.CreateDiskMarkForRecoveryDownload(c.FilePath);
            }

            c.DiskMarkGuid = diskMark.DiskMarkGuid;
            c.DiskMarkTxt = diskMark.DiskMarkText;
        }

        /// <summary>
        /// Copies login, password, disk mark guid and storage path into a new auth model;
        /// DiskMarkTxt is left unset. Any other settings type throws ArgumentException.
        /// </summary>
        protected override AuthModelBase ConvertSettings(SnapshotSettings snapshotSettingsBase)
        {
            if (snapshotSettingsBase is SimpleFileTransferAuthSnapshotSettings)
            {
                var tmp = snapshotSettingsBase as SimpleFileTransferAuthSnapshotSettings;
                SimpleFileTransferAuthModel ret = new SimpleFileTransferAuthModel()
                {
                    Login = tmp.Login,
                    Password = tmp.Password,
                    DiskMarkGuid = tmp.DiskMarkGuid,
                    FilePath = tmp.FileStoragePath
                };
                return ret;
            }

            throw new ArgumentException("Snapshot settings are expected to be of type SimpleFileTransferAuthSnapshotSettings");
        }

        /// <summary>
        /// Passes only the file names of the snapshot items, not their full paths, and blocks on
        /// the removal task. A lost connection is rethrown as NoInternetConnectionException with
        /// the innermost message. Every other failure is logged with the inner message of the
        /// AggregateException, which Wait produces, and is then swallowed.
        /// </summary>
        protected override void RemoveSnapshotFromCloudSafe(Snapshot snapshot)
        {
            try
            {
                AuthModelBase auth =
                    ConvertSettings(((snapshot as SimpleFileTransferSnapshot).SnapshotSettings));

                var filePaths = snapshot.ReplicationItems
                    .Select(i => FileHelper.GetFileName(i.Path)).ToList();
                this.cloudSnapshotRemover.RemoveSnapshotFromCloud(auth, filePaths).Wait();
            }
            catch (Exception e)
            {
                if (ErrorsHelper.DetectConnectionLostException(e))
                {
                    throw new NoInternetConnectionException(ErrorsHelper.GetInnerMostExceptionOrSelf(e).Message);
                }
                string inner = string.Empty;
                if (e is AggregateException)
                {
                    inner = (e as AggregateException).InnerException.Message;
                    logger.LogError("Inner exception: " + inner);
                }
                logger.LogError(
                    $"{nameof(RemoveSnapshotFromCloudSafe)} failed. Snapshot id: {snapshot.Id}. Message: {e.Message}. Inner: {inner}");
            }
        }

        protected override void AdditionalOperationsBeforeStartingUpload(AuthModelBase credentials,
            IEnumerable<string> filePathes)
        {
            // Nothing is needed to be done here, as we validate and create the disk mark in the
            // action Start, just after Credentials are passed here
        }

        /// <summary>
        /// Sets the message and status only; saving the job is left to the caller.
        /// </summary>
        protected override void HandleUploadJobFailed(UploadJob job, string errorMessage)
        {
            logger.LogInfo($"Error occured Upload job {job.Id}");
            job.ErrorMessage = errorMessage;
            job.Status = JobStatusEnum.Failed;
        }

        /// <summary>
        /// Sets the message and status only; in ProcessDownloadQueue the job is saved afterwards on
        /// the terminal path.
        /// </summary>
        protected override void HandleDownloadJobFailed(DownloadJob job, string errorMessage)
        {
            logger.LogInfo($"Error occured. Download job {job.Id}");
            job.ErrorMessage = errorMessage;
            job.Status = JobStatusEnum.Failed;
        }

        /// <summary>
        /// The download target is the item's original path, so files are restored to where they
        /// were. Recorded part numbers and the chunk size let the downloader resume. The chunk size
        /// is 0 until the first progress update stores one. The job's own token is used instead of
        /// the cancellationToken argument, and a snapshot of any other type throws
        /// ArgumentException.
        /// </summary>
        protected override ReplicationItemDownloadRequest CreateDownloadRequest(Job job, DownloadJobItem i,
            CancellationToken cancellationToken)
        {
            if (i.DownloadJob.DownloadSnapshot is SimpleFileTransferSnapshot)
            {
                var settings =
                    (SimpleFileTransferAuthSnapshotSettings) ((i.DownloadJob.DownloadSnapshot as
                        SimpleFileTransferSnapshot).SnapshotSettings);
                return new ReplicationItemDownloadRequest()
                {
                    AuthenticationSettings = new SimpleFileTransferAuthModel()
                    {
                        Login = settings.Login,
                        Password = settings.Password,
                        FilePath = settings.FileStoragePath,
                        DiskMarkGuid = settings.DiskMarkGuid
                    },
                    CancellationToken = job.CancellationTokenSource.Token,
                    OriginalFilePath = i.ReplicationItem.Path,
                    DownloadToFilePath =
                        i.ReplicationItem.Path,
                    DownloadedPartsNumbers =
                        i.DownloadJobItemRanges.Select(r => r.PartNumber).ToList(),
                    PartSize = i.DownloadChunkSizeBytes,
                    FileSize = i.ReplicationItem.Size,
                    JobMetaInfo = job.Id.ToString()
                };
            }

            throw new ArgumentException("Snapshot is expected to be of type SimpleFileTransferSnapshot");
        }

        /// <summary>
        /// Проверяет команду на запуск восстановления.
        /// </summary>
        /// <param name="credentials">Авторизационные данные облака, в данном случае параметры SimpleFileTransfer.</param>
        /// <param name="s">Команда запуска (объект).</param>
        /// <exception cref="FileNotFoundException">Выбрасывается если файл не существует.</exception>
        protected override void ValidateSnapshotBeforeStartingDownloadJob(AuthModelBase credentials, Snapshot s)
        {
            // The base validation runs first. The direct casts throw for a wrong type, so the null
            // checks below catch only null settings or credentials.
            base.ValidateSnapshotBeforeStartingDownloadJob(credentials, s);
            var settings = (SimpleFileTransferAuthSnapshotSettings) s.SnapshotSettings;
            var creds = (SimpleFileTransferAuthModel) credentials;
            if (settings == null)
            {
                throw new Exception("Incorrect snapshot settings type. Expected: " +
                                    typeof(SimpleFileTransferAuthSnapshotSettings).Name);
            }

            if (creds == null)
            {
                throw new Exception("Incorrect credentials type. Expected: " + typeof(SimpleFileTransferAuthModel).Name);
            }

            // The disk mark at the credentials' path is validated synchronously before any file is
            // checked.
            SimpleFileTransferValidationHelper.ValidateDiskMarkAndThrow(creds, creds.FilePath).Wait();
            foreach (var item in s.ReplicationItems)
            {
                // Each item is looked up by its file name alone, directly under the storage path,
                // so folder structure is ignored. The first missing file throws
                // FileNotFoundException and stops validation.
                string pathToValidate = FileHelper.Combine(settings.FileStoragePath, FileHelper.GetFileName(item.Path));
                if (!FileHelper.FileExists(pathToValidate))
                {
                    throw new FileNotFoundException($"File '{pathToValidate}' does not exist");
                }
            }
        }

        private SimpleFileTransferAuthModel ConvertSFTSettingsToSFTModel(
            SimpleFileTransferAuthSnapshotSettings settings)
        {
            return new SimpleFileTransferAuthModel
            {
                Login = settings.Login,
                Password = settings.Password,
                DiskMarkTxt = settings.DiskMarkGuid,
                FilePath = settings.FileStoragePath
            };
        }

        /// <summary>
        /// Keeps only the parts whose numbers are not yet in the item's saved ranges, so parts
        /// already written are not added again.
        /// </summary>
        private List<ReplicationItemUploadResponse> ConvertToReplicationItemUploadResponse(
            UploadItemResponse uploadItemResponse)
        {
            var ret = new List<ReplicationItemUploadResponse>();
            foreach (var response in uploadItemResponse.ResponsesList)
            {
                if (uploadItemResponse.Item.UploadJobItemRanges.All(s => s.PartNumber != response.PartNumber))
                {
                    ret.Add(new ReplicationItemUploadResponse()
                    {
                        PartNumber = response.PartNumber,
                        RangeStart = response.RangeStart,
                        RangeLength = response.RangeLength,
                        UploadProgress = response.UploadProgress
                    });
                }
            }

            return ret;
        }

        /// <summary>
        /// Keeps only the parts whose numbers are not yet in the item's saved ranges, copying range
        /// and progress data into the download response type.
        /// </summary>
        private List<ReplicationItemDownloadResponse> ConvertToReplicationItemDownloadResponse(
            DownloadItemResponse downloadItemResponse)
        {
            var ret = new List<ReplicationItemDownloadResponse>();
            foreach (var response in downloadItemResponse.Responses)
            {
                if (downloadItemResponse.Item.DownloadJobItemRanges.All(
                    s => s.PartNumber != response.PartNumber))
                {
                    ret.Add(new ReplicationItemDownloadResponse()
                    {
                        PartNumber = response.PartNumber,
                        RangeStart = response.RangeStart,
                        RangeLength = response.RangeLength,
                        DownloadProgress = response.ProgressPercent
                    });
                }
            }

            return ret;
        }

        /// <summary>
        /// Uses the same batching as the download loop: the buffer is written once it holds more
        /// than 10 entries or any entry reaches 100, and then it is replaced. Because the list is
        /// passed by ref, unsaved entries and the replacement list carry over into the caller's
        /// next call.
        /// </summary>
        protected override void ProceedUploadItemRanges(List<UploadItemResponse> progressChanged,
            ref List<ReplicationItemUploadResponse> uploadResponsesList)
        {
            foreach (var response in progressChanged)
            {
                var uploadItemResponses = ConvertToReplicationItemUploadResponse(response);
                uploadResponsesList.AddRange(uploadItemResponses);

                // Каждые 10 ответов мы будем обновлять БД.
                // Не будем записывать в БД каждый ответ для того чтобы снизить нагрузку на БД.
                if (uploadResponsesList.Count() <= 10 &&
                    // ReSharper disable once AccessToModifiedClosure
                    uploadResponsesList.All(s => s.UploadProgress != 100))
                {
                    continue;
                }

                uploadJobUnitOfWork.AddUploadJobItemRanges(response.Item, uploadResponsesList);
                uploadResponsesList = new List<ReplicationItemUploadResponse>();
            }
        }
    }
}
