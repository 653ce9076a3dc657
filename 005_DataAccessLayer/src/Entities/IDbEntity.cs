/*
 * Declares the integer Id contract that the generic repository requires of its entities. It also
 * declares the status and location enums for jobs, snapshots and replication items. All four enums
 * start at 1, so 0 is no defined member of any of them.
 */
using System;

namespace DataAccessLayer.Entities
{
    public interface IDbEntity
    {
        Int32 Id { get; set; }
    }

    public enum JobStatusEnum
    {        
        Created = 1,
        Completed = 2,
        Running = 3,
        Suspended = 4,
        SuspendRequested = 5,
        Failed = 6,
        CancelRequested = 7,
        Cancelled = 8
    }

    public enum SnapshotStatusEnum
    {
        Created = 1,
        Committed = 2,
        InProcessOfDeleting = 3,
    }

    public enum SnapshotLocationEnum
    {
        Local = 1,
        Cloud = 2,
        Both = 3,
        Removing = 4,
    }

    public enum ReplicationItemLocationEnum
    {
        Local = 1,
        Cloud = 2,
        Both = 3,
    }
}
