using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Interfaces
{
    /// <summary>
    /// Read-only listing of items held in cloud storage.
    /// </summary>
    public interface IBrowserLowLevel
    {
        /// <summary>
        /// The browsing parameters decide which part of the bucket is listed.
        /// </summary>
        Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudAsync(AuthModelBase credentials, BrowsingParametersModel browseParameters, CancellationToken token);

        /// <summary>
        /// Looks up a single item by name with the given credentials.
        /// </summary>
        Task<BaseCloudReplicationItemInfo> GetFileInCloudAsync(AuthModelBase credentials, string itemName, CancellationToken token);

        /// <param name="filePaths">Each entry of filePaths includes also bucket name, that is excluded in the output</param>
        Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudWithGivenFilePathsAsync(AuthModelBase credentials,
            IEnumerable<string> filePaths, CancellationToken token);
    }
}
