/*
 * One downloaded part: part number, range start and length, and a progress value.
 */
namespace Common.Models
{
    public class ReplicationItemDownloadResponse
    {
        public int PartNumber { get; set; }
        public long RangeStart { get; set; }
        public long RangeLength { get; set; }
        public double DownloadProgress { get; set; }
    }
}
