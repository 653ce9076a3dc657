/*
 * Declares the contract for a replication-item uploader with Start/Stop, a cancellable pre-check,
 * enqueueing, two progress views and access-tier changes.
 */
using System.Collections.Generic;
using ReplicatorCommon.Request;

namespace ReplicatorCommon
{
    public interface IReplicationItemsUploader
    {
        void Start();

        void Stop();

        /// <summary>
        /// The pre-check returns a result value and also hands back error text through the out
        /// parameter.
        /// </summary>
        UploadAdditionCheckResult CanUploadRequestBeAdded(ReplicationItemUploadRequest request, out string error, System.Threading.CancellationToken token);

        void EnqueueReplicationItems(IList<ReplicationItemUploadRequest> items);

        Dictionary<string, BaseReplicationItemUploadResponse> GetReplicationItemsProgress();

        /// <summary>
        /// Unlike GetReplicationItemsProgress, each key here maps to a list of responses rather
        /// than one.
        /// </summary>
        Dictionary<string, List<BaseReplicationItemUploadResponse>> GetAllReplicationItemsProgresses();

        void ChangeAccessTier(IList<ReplicationItemChangeTierRequest> items, string tierName);
    }
}
