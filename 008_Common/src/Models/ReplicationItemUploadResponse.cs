/*
 * One uploaded part: part number, range start and length, and progress value.
 */
namespace Common.Models
{
    public class ReplicationItemUploadResponse
    {
        public int PartNumber { get; set; }
        public long RangeStart { get; set; }
        public long RangeLength { get; set; }
        public double UploadProgress { get; set; }
    }
}
