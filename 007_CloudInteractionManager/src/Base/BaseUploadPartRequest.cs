/*
 * Storage-neutral description of one upload part: source file path, part number, size and byte
 * range.
 */
namespace CloudInteractionManager.Base
{
    public class BaseUploadPartRequest
    {
        public string? FilePath { get; set; }

        public int PartNumber { get; set; }

        public long PartSize { get; set; }

        public long RangeBytesStart { get; set; }

        public long RangeBytesEnd { get; set; }
    }
}
