/*
 * Declares the contract for managing replication jobs. It creates upload jobs, download jobs (by
 * snapshot id, or by file paths for recovery) and snapshots for offline upload, then deletes,
 * pages and looks up jobs, snapshots and replication items.
 */
using System.Collections.Generic;

using Common.Models;

using DataAccessLayer.Entities;

namespace ReplicatorCommon
{
    public interface IReplicationManager
    {
        bool CheckIfPathDoesNotExist(string filePath);

        /// <summary>
        /// Every creation method takes credentials, and all except the snapshot-id download also
        /// take validation parameters; each returns the job or snapshot entity rather than an id.
        /// </summary>
        UploadJob AddUploadRequest(AuthModelBase credentials, ValidationParamsBase validationParams,
            IEnumerable<string> filePaths);

        DownloadJob AddDownloadRequest(AuthModelBase credentials, int snapshotId);

        DownloadJob AddDownloadRequestForRecovery(AuthModelBase credentialsBase, ValidationParamsBase validationParams,
            IEnumerable<string> filePaths);

        Snapshot AddSnapshotForOfflineUpload(AuthModelBase credentialsBase, ValidationParamsBase validationParams,
            IEnumerable<string> filePaths);

        UploadJob DeleteUpload(int uploadId);

        DownloadJob DeleteDownload(int downloadId);

        /// <summary>
        /// Paged listings take a pair of int bounds, startInterval and stopInterval.
        /// </summary>
        List<UploadJob> GetUploadJobs(int startInterval, int stopInterval);

        UploadJob GetUploadJobBySnapshotId(int snapshotId);

        List<DownloadJob> GetDownloadJobsBySnapshotId(int snapshotId);

        List<DownloadJob> GetDownloadJobs(int startInterval, int stopInterval);

        List<Snapshot> GetSnapshots(int startInterval, int stopInterval);

        List<ReplicationItem> GetReplicationItemsForUploadJob(int uploadJobId);

        UploadJob GetUploadJob(int id);

        DownloadJob GetDownloadJob(int id);

        Snapshot GetSnapshot(int id);

        Snapshot GetSnapshotByItemPath(string path);

        Snapshot GetSnapshotByItemName(string path);

        /// <summary>
        /// Three snapshot deletions share one shape, taking a snapshot id and returning a Snapshot;
        /// their names separate cloud, database and job-checked removal.
        /// </summary>
        Snapshot DeleteSnapshotFromCloud(int snapshotId);

        Snapshot DeleteSnapshotFromDatabase(int snapshotId);

        Snapshot DeleteSnapshotWithJobCheck(int snapshotId);
    }
}
