/*
 * Shared constants: the disk mark file name and the upload and download range counts.
 */
namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferConstants
    {
        public const string DiskMarkIdentifier = "DiskMarkIdentifier.json";
        public const int UploadJobItemRangesNumber = 10;
        public const int DownloadJobItemRangesNumber = 10;
    }
}
