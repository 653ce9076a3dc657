using Common.EventArgs;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Download progress of one file: the part just written, as its number, first byte and size,
    /// and the part size in use, which a resumed download needs to cut the same parts.
    /// </summary>
    public class BackBlazeDownloadProgress : ReplicationItemDownloadEventArgs
    {
        public long PartSize { get; set; }

        public int PartNumber { get; set; }

        public long RangeBytesStart { get; set; }

        public long RangeSize { get; set; }
    }
}
