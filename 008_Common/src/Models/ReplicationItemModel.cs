/*
 * An item to replicate, given by path, size and location, and tied to a snapshot by id and URL.
 */
namespace Common.Models
{
    public class ReplicationItemModel
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public string Location { get; set; }
        public int SnapshotId { get; set; }
        public string SnapshotUrl { get; set; }
    }
}
