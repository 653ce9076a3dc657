using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using CloudInteractionManager.AzureInteraction.Exceptions;
using Common.Models.Azure;
using Microsoft.Extensions.Configuration;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// Makes the blob service clients, for Azure.Storage.Blobs (v12) and for WindowsAzure.Storage
    /// (v9), from an account name, key and login region. Every client talks to the endpoint that
    /// GetBlobEndpoint gives.
    /// </summary>
    public static class AzureStorageHelper
    {
        /// <summary>
        /// Configuration key of the blob endpoint, for example http://127.0.0.1:10000/devstoreaccount1
        /// for Azurite. Unset or empty, the public endpoint of the account is used.
        /// </summary>
        public const string BlobEndpointConfigurationKey = "AzureBlobEndpoint";

        /// <summary>
        /// The configuration the endpoint setting is read from. The Azure classes that get the
        /// service configuration hand it over here; while it is null the public endpoint is used.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        /// <summary>
        /// The configured endpoint when set; otherwise https://{account}.blob.core.{region}.net,
        /// where any region other than usgovcloudapi gives the public cloud.
        /// </summary>
        public static string GetBlobEndpoint(string accountName, string loginRegion)
        {
            var configuredEndpoint = Configuration?[BlobEndpointConfigurationKey];
            if (!string.IsNullOrWhiteSpace(configuredEndpoint))
            {
                return configuredEndpoint.TrimEnd('/');
            }

            var region = loginRegion == AzureRegionTypesEnum.usgovcloudapi.ToString()
                ? AzureRegionTypesEnum.usgovcloudapi.ToString()
                : AzureRegionTypesEnum.windows.ToString();

            return $"https://{accountName}.blob.core.{region}.net";
        }

        /// <summary>
        /// Connection string of the WindowsAzure.Storage library naming the blob endpoint only.
        /// </summary>
        public static string ConvertCredentialsToConnectionString(string accountName, string accountKey, string loginRegion)
        {
            var endpoint = new Uri(GetBlobEndpoint(accountName, loginRegion));
            return $"DefaultEndpointsProtocol={endpoint.Scheme};AccountName={accountName};AccountKey={accountKey};BlobEndpoint={endpoint}";
        }

        public static BlobServiceClient CreateServiceClient(AzureAuthModel authModel)
        {
            return CreateServiceClient(authModel.AccountName, authModel.AccountKey, authModel.LoginRegion);
        }

        public static BlobServiceClient CreateServiceClient(string accountName, string accountKey, string loginRegion)
        {
            return CreateServiceClient(accountName, accountKey, loginRegion, new BlobClientOptions());
        }

        /// <summary>
        /// The client that GetBlockBlobReference gives when no timeout is named.
        /// </summary>
        public static BlockBlobClient GetBlockBlobReference(AzureAuthModel authModel, string blobName)
        {
            return CreateServiceClient(authModel)
                .GetBlobContainerClient(authModel.ContainerName)
                .GetBlockBlobClient(blobName);
        }

        /// <summary>
        /// Each request of the returned client may take at most the given time on the network.
        /// </summary>
        public static BlockBlobClient GetBlockBlobReference(AzureAuthModel authModel, string blobName, TimeSpan timeout)
        {
            var options = new BlobClientOptions();
            options.Retry.NetworkTimeout = timeout;

            return CreateServiceClient(authModel.AccountName, authModel.AccountKey, authModel.LoginRegion, options)
                .GetBlobContainerClient(authModel.ContainerName)
                .GetBlockBlobClient(blobName);
        }

        public static CloudBlobClient CreateBlobClient(AzureAuthModel authModel)
        {
            return new CloudBlobClient(
                new Uri(GetBlobEndpoint(authModel.AccountName, authModel.LoginRegion)),
                new StorageCredentials(authModel.AccountName, authModel.AccountKey));
        }

        /// <summary>
        /// The blob of the container with its properties (tier, rehydration status) fetched.
        /// Throws AzureBlobNotExistException when there is no such blob.
        /// </summary>
        public static async Task<CloudBlockBlob> GetCloudBlockBlobReference(AzureAuthModel authModel, string blobName, CancellationToken cancellationToken)
        {
            var blob = CreateBlobClient(authModel)
                .GetContainerReference(authModel.ContainerName)
                .GetBlockBlobReference(blobName);

            if (!await blob.ExistsAsync(null, null, cancellationToken))
            {
                throw new AzureBlobNotExistException($"Blob with name '{blobName}' does not exist in container: {authModel.ContainerName}");
            }

            await blob.FetchAttributesAsync(null, null, null, cancellationToken);
            return blob;
        }

        private static BlobServiceClient CreateServiceClient(string accountName, string accountKey, string loginRegion, BlobClientOptions options)
        {
            return new BlobServiceClient(
                new Uri(GetBlobEndpoint(accountName, loginRegion)),
                new StorageSharedKeyCredential(accountName, accountKey),
                options);
        }
    }
}
