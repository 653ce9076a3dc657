using Common.Models.Azure;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Interfaces;
using Microsoft.WindowsAzure.Storage.Blob;

namespace CloudInteractionManager.AzureInteraction.Interfaces
{
    /// <summary>
    /// Azure Blob counterpart of the S3 operations. It adds deleting snapshots, changing the tier
    /// of blobs and checking whether archived items have been restored.
    /// </summary>
    public interface IAzureStorageOperations :
            IDownloaderLowLevel,
            IUploaderLowLevel,
            IBrowserLowLevel
    {
        /// <summary>
        /// Delete snapshot from cloud
        /// </summary>
        /// <param name="credentials">Provides azure credentials</param>
        /// <param name="items">items to be deleted</param>
        /// <param name="cancellationToken">Provides the cancellation token</param>
        Task DeleteSnapshotFromCloud(AzureAuthModel credentials, List<string> items, CancellationToken cancellationToken);
        /// <summary>
        /// Change access tier of items to given one
        /// </summary>
        /// <param name="credentials">Provides azure credentials</param>
        /// <param name="items">Items to change tier</param>
        /// <param name="tier">Provides the tier</param>
        Task ChangeAccessTier(AzureAuthModel credentials, List<string> items, StandardBlobTier tier);
        /// <summary>
        /// Checks whether all given items have been restored from the archive
        /// </summary>
        /// <param name="itemMovedFromArchiceModels">Provides items</param>
        Task<bool> AllItemsRestoredAsync(IEnumerable<ItemMovedFromArchiceModel> itemMovedFromArchiceModels);
    }
}
