/*
 * Binds the generic S3 replication manager to the ActiveScale job, auth, snapshot and browsing
 * types. It customises a download job at three points the base class calls: when the job can
 * start, when all its downloads finish, and when it cannot run. Each handler casts the job to
 * ActiveScaleDownloadJob, so passing another job type throws InvalidCastException.
 */
using Common.EventArgs;
using Common.Interfaces;
using Common.Models.ActiveScale;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.ActiveScale;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;
using System;

namespace ActiveScaleCloudReplicatorLogic.Managers
{
    public class ActiveScaleReplicationManager :
        S3ReplicationManager<
            ActiveScaleUploadJob,
            ActiveScaleDownloadJob,
            ActiveScaleAuthModel,
            ActiveScaleAuthModelShort,
            ActiveScaleSnapshot,
            ActiveScaleAuthSnapshotSettings,
            ActiveScaleBrowsingParametersModel,
            ActiveScaleValidationParameters>
    {
        public ActiveScaleReplicationManager(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        { }

        protected override string GetReplicatorName()
        {
            return "ActiveScaleCloudReplicator";
        }

        /// <summary>
        /// Only the in-memory progress state changes here; nothing is saved.
        /// </summary>
        protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
        {
            var adj = (ActiveScaleDownloadJob)job;
            adj.ActiveScaleDownloadProgressState = Common.Models.ActiveScale.ActiveScaleDownloadProgressState.RestoreFromS3;
        }

        protected override void HandleDownloadJobCompleted(DownloadJob job)
        {
            var adj = (ActiveScaleDownloadJob)job;

            logger.LogInfo("All downloads for job {0} completed", adj.Id);
            adj.Status = JobStatusEnum.Completed;
            // A finished job is left in the RestoreFromS3 progress state, not a separate completed state;
            // Status carries Done.
            adj.ActiveScaleDownloadProgressState = Common.Models.ActiveScale.ActiveScaleDownloadProgressState.RestoreFromS3;
            // The job is saved as completed before its items' range records are cleared, one item
            // at a time.
            downloadJobUnitOfWork.ModifyDownloadJob(adj);
            foreach (var dji in adj.DownloadJobItems)
            {
                downloadJobUnitOfWork.ClearDownloadJobItemRanges(dji);
            }
        }

        /// <summary>
        /// Unlike the completion path, this path forces Progress to 100 and sets the progress state
        /// to Failed while Status still reads Completed, then frees the running-job slot.
        /// </summary>
        protected override void HandleDownloadJobCanNotBePerformed(DownloadJob job)
        {
            var adj = (ActiveScaleDownloadJob)job;

            adj.Status = JobStatusEnum.Completed;
            adj.Progress = 100;
            adj.ActiveScaleDownloadProgressState = Common.Models.ActiveScale.ActiveScaleDownloadProgressState.Failed;

            downloadJobUnitOfWork.ModifyDownloadJob(adj);
            // Sets the entry for the job's runtime type to null while holding the shared lock, so
            // the write cannot interleave with other code that takes currentlyExecutingJobsLock.
            lock (currentlyExecutingJobsLock)
            {
                currentlyExecutedJobs[adj.GetType()] = null;
            }
        }
    }
}
