/*
 * A request error extended with the snapshot id and the ids of interferring jobs.
 */
using System.Collections.Generic;

namespace Common.Models
{
    public class DeleteSnapshotErrorModel : RequestErrorModel
    {
        public int SnapshotId { get; set; }
        public List<int> InterferringJobs { get; set; }
    }
}
