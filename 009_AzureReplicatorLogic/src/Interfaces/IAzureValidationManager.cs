namespace AzureReplicatorLogic.Interfaces
{
    using Common.Interfaces;
    using Common.Models.Azure;
    using ReplicatorCommon.Interfaces;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Validation manager interface.
    /// </summary>
    public interface IAzureValidationManager : IValidationManager
    {
        /// <summary>
        /// Verifies that container and blob names are correct.
        /// </summary>
        /// <param name="log">Logger.</param>
        /// <param name="accountName">Account name.</param>
        /// <param name="accountKey">Account key.</param>
        /// <param name="containerName">Container name.</param>
        /// <param name="blobName">Blob name.</param>
        /// <param name="loginRegion">Login region.</param>
        /// <param name="token">Cancellation token.</param>
        /// <returns>Awaitable task.</returns>
        Task ValidateContainerAndBlobNameAndThrow(ILog log, string accountName, string accountKey, string containerName, string blobName, string loginRegion, CancellationToken token);

        /// <summary>
        /// Gets Standard blob tier.
        /// </summary>
        /// <param name="log">Logger.</param>
        /// <param name="accountName">Account name.</param>
        /// <param name="accountKey">Account key.</param>
        /// <param name="containerName">Container name.</param>
        /// <param name="loginRegion">Login region.</param>
        /// <returns>Awaitable task. Result contains standard access tier.</returns>
        Task<AzureStandartBlobTierModel> GetStandardBlobTier(ILog log, string accountName, string accountKey, string containerName, string loginRegion);

        /// <summary>
        /// Checks the access rights to the Azure container and the presence of a file with the path and name specified in the bucket.
        /// </summary>
        /// <param name="log">Logger.</param>
        /// <param name="accountName">Account name.</param>
        /// <param name="accountKey">Account key.</param>
        /// <param name="containerName">Container name.</param>
        /// <param name="filePath">File path and name.</param>
        /// <param name="loginRegion">Login region.</param>
        /// <param name="token">Token.</param>
        /// <returns>Validation task.</returns>
        Task ValidatePathWithContainerAndThrow(ILog log, string accountName, string accountKey, string containerName, string filePath, string loginRegion, CancellationToken token);
    }
}
