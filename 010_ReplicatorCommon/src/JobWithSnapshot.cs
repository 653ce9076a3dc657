using System.Linq;

namespace ReplicatorCommon
{
    /// <summary>
    /// Class that contains additional info about Downloading or Uploading File
    /// </summary>
    public class JobWithSnapshot
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="jobId">Id of Upload or download job</param>
        /// <param name="snapshotId">Id of snapshot job is created from</param>
        public JobWithSnapshot(int jobId, int snapshotId)
        {
            // No check is made that the job really belongs to the snapshot; both ids are stored as
            // given.
            JobId = jobId;
            // Both ids are plain ints, so 0 or a negative value passes through unchanged.
            SnapshotId = snapshotId;
        }

        /// <summary>
        /// Id of Upload or Download job
        /// </summary>
        public int JobId { get; set; }

        /// <summary>
        /// Id of snapshot job is created from
        /// </summary>
        public int SnapshotId { get; set; }
    }
}
