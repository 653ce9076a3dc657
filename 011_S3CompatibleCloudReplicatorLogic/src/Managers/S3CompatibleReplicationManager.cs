/*
 * Adapts the generic S3 replication manager to the S3-compatible job, auth, snapshot and
 * validation types. It supplies the resolver name and the per-stage handlers for download jobs.
 * The base class decides when each handler runs. These overrides set the S3-compatible progress
 * state and the job status, and persist the job through the download unit of work.
 */
using System;
using Common.Models.S3Compatible;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.S3Compatible;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;

namespace S3CompatibleCloudReplicatorLogic.Managers
{
  public class S3CompatibleReplicationManager : S3ReplicationManager<S3CompatibleUploadJob, S3CompatibleDownloadJob, S3CompatibleAuthModel, S3CompatibleAuthModelShort, S3CompatibleSnapshot, S3CompatibleAuthSnapshotSettings, S3CompatibleBrowsingParametersModel, S3CompatibleValidationParameters>
  {
    public S3CompatibleReplicationManager(ICloudReplicatorResolver resolver, Common.Interfaces.ILog logger) : base(resolver, logger)
    {
    }

    /// <summary>
    /// This is the same name that the other S3-compatible components pass to the resolver.
    /// </summary>
    protected override string GetReplicatorName()
    {
      return "S3CompatibleCloudReplicator";
    }

    /// <summary>
    /// Only moves the progress state to RestoreFromS3; this method does not persist the change.
    /// </summary>
    protected override void HandleDownloadJobCanBePerfomed(DownloadJob job)
    {
      ((S3CompatibleDownloadJob)job).S3CompatibleDownloadProgressState = Common.Models.S3Compatible.S3CompatibleDownloadProgressState.RestoreFromS3;
    }

    protected override void HandleDownloadJobCompleted(DownloadJob job)
    {
      var downloadJob = (S3CompatibleDownloadJob)job;
      logger.LogInfo("All downloads for job {0} completed", downloadJob.Id);
      downloadJob.Status = JobStatusEnum.Completed;
      downloadJob.S3CompatibleDownloadProgressState = Common.Models.S3Compatible.S3CompatibleDownloadProgressState.Completed;
      downloadJobUnitOfWork.ModifyDownloadJob(downloadJob);

      // Item ranges are cleared only after the job itself has been saved as Completed.
      foreach (DownloadJobItem downloadJobItem in job.DownloadJobItems)
      {
        downloadJobUnitOfWork.ClearDownloadJobItemRanges(downloadJobItem);
      }
    }

    protected override void HandleDownloadJobCanNotBePerformed(DownloadJob job)
    {
      var downloadJob = (S3CompatibleDownloadJob)job;
      downloadJob.Status = JobStatusEnum.Completed;
      // Progress is forced to 100, so a job whose data was not found reads as finished, with
      // NotFound as its state.
      downloadJob.Progress = 100;
      downloadJob.S3CompatibleDownloadProgressState = Common.Models.S3Compatible.S3CompatibleDownloadProgressState.NotFound;
      downloadJobUnitOfWork.ModifyDownloadJob(downloadJob);

      // Unlike the completed path, this also clears the executing-job slot keyed by the job's
      // runtime type, under the shared lock.
      lock (currentlyExecutingJobsLock)
      {
        currentlyExecutedJobs[downloadJob.GetType()] = null;
      }
    }
  }
}
