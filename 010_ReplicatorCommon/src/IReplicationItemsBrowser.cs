using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Models;

namespace ReplicatorCommon
{
    /// <summary>
    /// Replication Items Browser;
    /// Gives information about files in cloud
    /// </summary>
    public interface IReplicationItemsBrowser
    {
        /// <summary>
        /// Gets items in cloud
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="browsingParameters"></param>
        /// <returns></returns>
        Task<List<BaseCloudReplicationItemInfo>> GetItemsInCloud(AuthModelBase credentials, BrowsingParametersModel browsingParameters);

        /// <summary>
        /// Gets items in cloud without exceptions.
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="browsingParameters"></param>
        /// <returns></returns>
        Task<List<BaseCloudReplicationItemInfo>> GetItemsInCloudSafe(AuthModelBase credentials, BrowsingParametersModel browsingParameters);

        /// <summary>
        /// Get Items In Cloud by prefix;
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        Task<List<BaseCloudReplicationItemInfo>> GetItemsInCloudByPrefix(AuthModelBase credentials, string prefix);
    }
}
