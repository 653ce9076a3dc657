using Common.EventArgs;

namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// Download progress of one blob: the part just written, as its number, first byte and size,
    /// and the part size in use, which a resumed download needs to cut the same parts.
    /// </summary>
    public class AzureDownloadProgress : ReplicationItemDownloadEventArgs
    {
        public long PartSize { get; set; }

        public int PartNumber { get; set; }

        public long RangeBytesStart { get; set; }

        public long RangeSize { get; set; }
    }
}
