using Common.EventArgs;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferUploadProgress : ReplicationItemUploadEventArgs
    {
        public long ChunkSize { get; set; }
        //Id of multipart upload in progress which used for resuming uploads in case of pause/error
        public string UploadId { get; set; }
        public int PartNumber { get; set; }
        public long BytesRangeStart { get; set; }
        public long BytesRangeEnd { get; set; }
        /// <summary>
        /// This is the file on the destination disk, while Path in the base type is the source.
        /// </summary>
        public string UploadDestinationPath { get; set; }
    }
}
