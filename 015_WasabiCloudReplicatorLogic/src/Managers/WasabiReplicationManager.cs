/*
 * Binds the generic S3 replication manager to Wasabi entity and model types and changes how
 * download jobs move between states. The base class calls the overridden hooks. Each hook casts
 * the incoming DownloadJob to WasabiDownloadJob, sets its status and WasabiDownloadProgressState,
 * and saves it through downloadJobUnitOfWork. The cannot-be-performed hook also writes to the
 * currentlyExecutedJobs map under currentlyExecutingJobsLock, which is state shared with the base
 * class.
 */
using Common.Interfaces;
using Common.Models.Wasabi;
using CloudInteractionManager.Wasabi.Interfaces;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Wasabi;
using WasabiDownloadProgressState = Common.Models.Wasabi.WasabiDownloadProgressState;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;
using System;
using System.Diagnostics.CodeAnalysis;

namespace WasabiCloudReplicatorLogic.Managers
{
    /// <summary>
    /// Wasabi implementation of generic <see cref="S3ReplicationManager{S3UploadJob_T, S3DownloadJob_T, S3AuthModel_T, S3AuthModelShort_T, S3Snapshot_T, S3AuthSnapshotSettings_T, S3BrowsingParameters_T, S3ValidationParams_T}" />
    /// </summary>
    /// <seealso cref="S3GenericCloudReplicatorLogic.Managers.S3ReplicationManager{DataAccessLayer.Entities.Wasabi.WasabiUploadJob,DataAccessLayer.Entities.Wasabi.WasabiDownloadJob,
    /// Common.Models.Wasabi.WasabiAuthModel, Common.Models.Wasabi.WasabiAuthModelShort, DataAccessLayer.Entities.Wasabi.WasabiSnapshot,
    /// DataAccessLayer.Entities.Wasabi.WasabiAuthSnapshotSettings, Common.Models.Wasabi.WasabiBrowsingParametersModel, WasabiValidationParameters}" />
    public class WasabiReplicationManager :
        S3ReplicationManager<WasabiUploadJob, WasabiDownloadJob, WasabiAuthModel, WasabiAuthModelShort, WasabiSnapshot,
            WasabiAuthSnapshotSettings, WasabiBrowsingParametersModel, WasabiValidationParameters>
    {
        public WasabiReplicationManager(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
        }

        /// <summary>
        /// The name returned here matches the key that the Wasabi classes pass to the resolver's
        /// GetServiceByName.
        /// </summary>
        protected override string GetReplicatorName()
        {
            return "WasabiCloudReplicator";
        }

        protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
        {
            // The cast throws InvalidCastException if the job passed in is not a
            // WasabiDownloadJob. The job is only changed in memory here; this method makes no
            // ModifyDownloadJob call.
            var fakeJob = (WasabiDownloadJob)job;

            fakeJob.WasabiDownloadProgressState = WasabiDownloadProgressState.RestoreFromS3;
        }

        protected override void HandleDownloadJobCompleted(DownloadJob job)
        {
            var fakeJob = (WasabiDownloadJob) job;

            logger.LogInfo("All downloads for job {0} completed", fakeJob.Id);
            fakeJob.Status = JobStatusEnum.Completed;
            // A completed job keeps the RestoreFromS3 state rather than Unknown, unlike the
            // cannot-be-performed path.
            fakeJob.WasabiDownloadProgressState = WasabiDownloadProgressState.RestoreFromS3;
          
            // The job row is saved before the stored ranges of its items are cleared, with one
            // ClearDownloadJobItemRanges call per item; an empty DownloadJobItems collection just
            // skips the loop.
            downloadJobUnitOfWork.ModifyDownloadJob(fakeJob);

            foreach (var requestJobItem in fakeJob.DownloadJobItems)
            {
                downloadJobUnitOfWork.ClearDownloadJobItemRanges(requestJobItem);
            }
        }

        protected override void HandleDownloadJobCanNotBePerformed(DownloadJob job)
        {
            var fakeJob = (WasabiDownloadJob) job;

            fakeJob.Status = JobStatusEnum.Completed; // we close the job
            fakeJob.Progress = 100; // set progress as 100%
            // Progress reads 100 while the state is Unknown, which sets this outcome apart from a
            // normal completion that keeps RestoreFromS3.
            fakeJob.WasabiDownloadProgressState = WasabiDownloadProgressState.Unknown;

            downloadJobUnitOfWork.ModifyDownloadJob(fakeJob);

            lock (currentlyExecutingJobsLock)
            {
                // Writes null into the slot keyed by the job's runtime type while holding the
                // lock, so the write does not interleave with other code that holds
                // currentlyExecutingJobsLock.
                currentlyExecutedJobs[fakeJob.GetType()] = null;
            }
        }
    }
}
