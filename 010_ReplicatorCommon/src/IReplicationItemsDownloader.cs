/*
 * Declares the contract for a replication-item downloader. It has a Start/Stop lifecycle, a
 * pre-check that returns a result for a batch of requests, enqueueing, and progress as lists of
 * responses keyed by string.
 */
using System.Collections.Generic;

using Common.Models;

using DataAccessLayer.Entities;

namespace ReplicatorCommon
{
    public interface IReplicationItemsDownloader
    {
        void Start();

        void Stop();

        void EnqueueReplicationItems(IList<ReplicationItemDownloadRequest> items);

        DownloadAdditionCheckResult CanDownloadRequestBeAdded(IEnumerable<ReplicationItemDownloadRequest> items);

        Dictionary<string, List<BaseReplicationItemDownloadResponse>> GetReplicationItemsProgress();

        /// <summary>
        /// Both lookups build replication item lists and can be cancelled: recovery works from file
        /// paths, ordinary download from a Snapshot.
        /// </summary>
        IList<ReplicationItem> GetReplicationItemsInfoForRecoveryDownload(AuthModelBase credentials, IEnumerable<string> filePaths,
            System.Threading.CancellationToken cancellationToken);

        IList<ReplicationItem> GetReplicationItemsInfoForOrdinaryDownload(AuthModelBase credentials, Snapshot snapshot, System.Threading.CancellationToken cancellationToken);
    }
}
