/*
 * Download progress event args extended with part data: the part size and number, the byte range,
 * and the destination path that the download processor fills in.
 */
using Common.EventArgs;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferDownloadProgress: ReplicationItemDownloadEventArgs
    {
        public long ChunkSize { get; set; }

        public long PartSize { get; set; }

        public int PartNumber { get; set; }

        public long BytesRangeStart { get; set; }

        public long BytesRangeEnd { get; set; }

        public string DownloadDestinationPath { get; set; }

        public SimpleFileTransferDownloadProgress() : base()
        {
        }
    }
}
