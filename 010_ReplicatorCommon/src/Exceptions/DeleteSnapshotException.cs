/*
 * Exception for a failed snapshot deletion, carrying the snapshot id and, from the three-argument
 * constructor, the ids of interfering jobs.
 */
using System;
using System.Collections.Generic;

namespace ReplicatorCommon.Exceptions
{
    public class DeleteSnapshotException : Exception
    {
        public DeleteSnapshotException(string message, int snapshotId) : base(message) {
            this.SnapshotId = snapshotId;
        }
        public DeleteSnapshotException(string message, int snapshotId,  List<int> interferingJobs) : base(message)
        {
            this.SnapshotId = snapshotId;
            this.InterferingJobs = interferingJobs;
        }
        public int SnapshotId { get; set; }

        /// <summary>
        /// Stays null with the two-argument constructor; ModelConverters copies it unchanged into
        /// the error model.
        /// </summary>
        public List<int> InterferingJobs { get; set; }
    }
}
