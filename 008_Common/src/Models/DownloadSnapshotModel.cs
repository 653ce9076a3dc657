/*
 * Identifies a snapshot to download by its integer id.
 */
namespace Common.Models
{
    public class DownloadSnapshotModel
    {
        public int SnapshotId { get; set; }
    }
}
