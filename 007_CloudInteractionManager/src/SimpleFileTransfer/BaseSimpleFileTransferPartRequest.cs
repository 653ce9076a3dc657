/*
 * Plain data holder for one part of a file transfer: part number and size, byte range and range
 * size, source and destination paths, an optional file position and a last-part flag.
 */
namespace CloudInteractionManager.SimpleFileTransfer
{
    public class BaseSimpleFileTransferPartRequest 
    {        
        public int PartNumber { get; set; }
        public long PartSize { get; set; }        
        public long BytesRangeStart { get; set; }
        public long BytesRangeEnd { get; set; }

        public long RangeSize { get; set; }
        public string FilePath { get; set; }
        public string DestinationPath { get; set; }
        public long? FilePosition { get; set; }
        public bool LastPart { get; set; }
    }
}
