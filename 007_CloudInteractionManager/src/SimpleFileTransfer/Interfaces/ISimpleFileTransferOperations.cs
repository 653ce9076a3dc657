using Common.Interfaces;

namespace CloudInteractionManager.SimpleFileTransfer.Interfaces
{
    /// <summary>
    /// Transfers between local folders or disks.
    /// </summary>
    public interface ISimpleFileTransferOperations : IDownloaderLowLevel, IUploaderLowLevel, IBrowserLowLevel
    {
    }
}
