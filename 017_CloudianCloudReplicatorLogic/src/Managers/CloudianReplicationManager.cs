/*
 * Specializes the generic S3 replication manager for Cloudian upload, download, snapshot and
 * settings types, and overrides the replicator name and three download-job hooks. When a job can
 * run, its Cloudian progress state becomes RestoreFromS3. When it finishes, it is marked
 * Completed, saved through the inherited downloadJobUnitOfWork, and then each item's stored ranges
 * are cleared. When it cannot run, it is closed as Completed at 100% with state Unknown, saved,
 * and its type's slot in the inherited currentlyExecutedJobs map is freed under
 * currentlyExecutingJobsLock.
 */
using Common.Interfaces;
using Common.Models.Cloudian;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Cloudian;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;

namespace CloudianReplicatorLogic.Managers
{
    /// <summary>
    /// Cloudian replication manager over the generic S3 manager and the Cloudian entities.
    /// </summary>
    public class CloudianReplicationManager :
        S3ReplicationManager<CloudianUploadJob, CloudianDownloadJob, CloudianAuthModel, CloudianAuthModelShort, CloudianSnapshot,
            CloudianAuthSnapshotSettings, CloudianBrowsingParametersModel, CloudianValidationParameters>
    {
        public CloudianReplicationManager(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
        {
        }

        /// <summary>
        /// The browser and snapshot remover use the same string, so all Cloudian parts look up
        /// their services under one name.
        /// </summary>
        protected override string GetReplicatorName()
        {
            return "CloudianCloudReplicator";
        }

        /// <summary>
        /// The cast assumes the base passes a CloudianDownloadJob; a job of any other type throws
        /// InvalidCastException here and in both hooks below. This hook only sets the state on the
        /// object and does not save it.
        /// </summary>
        protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
        {
            ((CloudianDownloadJob)job).CloudianDownloadProgressState = Common.Models.Cloudian.CloudianDownloadProgressState.RestoreFromS3;
        }

        protected override void HandleDownloadJobCompleted(DownloadJob job)
        {
            var cloudianJob = (CloudianDownloadJob)job;

            // Status and progress state are set before ModifyDownloadJob so that the saved record
            // carries both.
            logger.LogInfo("All downloads for job {0} completed", cloudianJob.Id);
            cloudianJob.Status = JobStatusEnum.Completed;
            cloudianJob.CloudianDownloadProgressState = Common.Models.Cloudian.CloudianDownloadProgressState.RestoreFromS3;
            downloadJobUnitOfWork.ModifyDownloadJob(cloudianJob);

            // Ranges are cleared only after the job itself is saved; an empty item list clears
            // nothing.
            foreach (var requestJobItem in cloudianJob.DownloadJobItems)
            {
                downloadJobUnitOfWork.ClearDownloadJobItemRanges(requestJobItem);
            }
        }

        /// <summary>
        /// A job that cannot run is closed as Completed at 100% and its executing slot freed.
        /// </summary>
        protected override void HandleDownloadJobCanNotBePerformed(DownloadJob job)
        {
            var cloudianJob = (CloudianDownloadJob)job;

            // Unlike a normal completion, which keeps RestoreFromS3, this path reports Completed
            // at Progress 100 with state Unknown.
            cloudianJob.Status = JobStatusEnum.Completed;
            cloudianJob.Progress = 100;
            cloudianJob.CloudianDownloadProgressState = Common.Models.Cloudian.CloudianDownloadProgressState.Unknown;
            downloadJobUnitOfWork.ModifyDownloadJob(cloudianJob);

            // The map is keyed by the job's runtime type, so there is one slot per job type;
            // setting it to null under the shared lock frees that slot.
            lock (currentlyExecutingJobsLock)
            {
                currentlyExecutedJobs[cloudianJob.GetType()] = null;
            }
        }
    }
}
