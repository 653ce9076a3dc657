/*
 * Disk transfer download states; DiskRequested is separate from restoring from disk.
 */
namespace Common.Models.SimpleFileTransfer
{
    public enum SimpleFileTransferDownloadProgressState
    {
        Unknown = 0,
        RestoreFromDisk = 1,
        DiskRequested = 2,
    }
}
