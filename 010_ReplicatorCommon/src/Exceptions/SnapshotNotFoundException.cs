using System;

namespace ReplicatorCommon.Exceptions
{
    /// <summary>
    /// Occurrs when snapshot by given id is not found in DB
    /// </summary>
    public class SnapshotNotFoundException : Exception
    {
        public SnapshotNotFoundException(int snapshotId, string errorMessage):base(errorMessage)
        {
            this.SnapshotId = snapshotId;
        }
        public int SnapshotId { get; set; }
    }
}
