/*
 * Binds the generic S3 replication manager to the AWS job, snapshot, credential and parameter
 * types and fills in its download-job hooks. The hooks set an AWS progress state on the job and,
 * when a job finishes or cannot run, save it through downloadJobUnitOfWork. The cannot-run hook
 * also frees this job type's entry in currentlyExecutedJobs. CreateDownloadRequest turns one
 * stored download item and its snapshot settings into the request the downloader consumes.
 */
using System;
using System.Linq;
using System.Threading;
using Common.Extensions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.AWS;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.AWS;
using AWSDownloadProgressState = Common.Models.AWS.AWSDownloadProgressState;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;

namespace AWSCloudReplicatorLogic.Managers
{
    public class AWSReplicationManager : S3ReplicationManager<AWSUploadJob, AWSDownloadJob, AWSAuthModel, AWSAuthModelShort, AWSSnapshot, AWSAuthSnapshotSettings, AWSBrowsingParametersModel, AWSValidationParams>
    {
        public AWSReplicationManager(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger)
        {
            this.logger = logger;
        }

        protected override string GetReplicatorName()
        {
            return "AWSCloudReplicator";
        }
        
        /// <summary>
        /// Casts to AWSDownloadJob, which throws InvalidCastException for any other job type. Only
        /// the in-memory state changes; nothing is saved here.
        /// </summary>
        protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
        {
            ((AWSDownloadJob)job).AWSDownloadProgressState = AWSDownloadProgressState.RequestedFromGlacier;
        }

        /// <summary>
        /// Marks the job Completed and saves it, then drops the range records of every item.
        /// </summary>
        protected override void HandleDownloadJobCompleted(DownloadJob job)
        {
            var awsJob = (AWSDownloadJob)job;
            this.logger.LogInfo("All downloads for job {0} completed", awsJob.Id);
            awsJob.Status = JobStatusEnum.Completed;
            awsJob.AWSDownloadProgressState = AWSDownloadProgressState.RequestedFromGlacier;
            this.downloadJobUnitOfWork.ModifyDownloadJob(awsJob);
            // These ranges are what CreateDownloadRequest reads as DownloadedPartsNumbers. After
            // they are cleared, a new request for the same item starts with an empty list.
            foreach (var i in awsJob.DownloadJobItems)
            {
                this.downloadJobUnitOfWork.ClearDownloadJobItemRanges(i);
            }
        }

        /// <summary>
        /// A job whose items are still not restored is closed out anyway. Its status is Completed
        /// and Progress is 100, and RestorationFailed records the outcome.
        /// </summary>
        protected override void HandleDownloadJobCanNotBePerformed(DownloadJob j)
        {
            this.logger.LogInfo("This job {0} still has not restored items", j.Id);
            var awsJob = (AWSDownloadJob)j;
            awsJob.Status = JobStatusEnum.Completed;
            awsJob.Progress = 100;
            awsJob.AWSDownloadProgressState = AWSDownloadProgressState.RestorationFailed;
            downloadJobUnitOfWork.ModifyDownloadJob(awsJob);
            // The entry is keyed by the job's runtime type. Setting it to null under
            // currentlyExecutingJobsLock frees the AWSDownloadJob slot.
            lock (currentlyExecutingJobsLock)
            {
                currentlyExecutedJobs[awsJob.GetType()] = null;
            }
        }

        /// <summary>
        /// Throws ArgumentException when the item's snapshot is not an AWSSnapshot. The settings
        /// cast below assumes AWSAuthSnapshotSettings and throws InvalidCastException otherwise.
        /// </summary>
        protected override ReplicationItemDownloadRequest CreateDownloadRequest(Job job, DownloadJobItem i, CancellationToken cancellationToken)
        {
            if (i.DownloadJob.DownloadSnapshot is AWSSnapshot)
            {
                var snapshotSettings = (AWSAuthSnapshotSettings) ((i.DownloadJob.DownloadSnapshot as AWSSnapshot).SnapshotSettings);
                // Credentials come from the snapshot's stored settings. The file is written back
                // to the item's original path. DownloadedPartsNumbers lists the recorded part
                // numbers: ranges for parts 1 and 2 give [1, 2]. JobMetaInfo is the job id as a
                // string.
                return new ReplicationItemDownloadRequest
                {
                    AuthenticationSettings = new AWSAuthModel()
                    {
                        AccessKey = snapshotSettings.AccessKey,
                        SecretKey = snapshotSettings.SecretKey,
                        Bucket = snapshotSettings.BucketName,
                        LoginRegion = snapshotSettings.LoginRegion,
                        ServiceUrl = snapshotSettings.ServiceURL
                    },
                    CancellationToken = job.CancellationTokenSource.Token,
                    OriginalFilePath = i.ReplicationItem.Path,
                    DownloadToFilePath = i.ReplicationItem.Path,
                    DownloadedPartsNumbers = i.DownloadJobItemRanges.Select(r => r.PartNumber).ToList(),
                    PartSize = i.DownloadChunkSizeBytes,
                    FileSize = i.ReplicationItem.Size,
                    JobMetaInfo = job.Id.ToString()
                };
            }
            else
            {
                throw new ArgumentException("Snapshot is expected to be of type AWSSnapshot");
            }
        }
    }
}
