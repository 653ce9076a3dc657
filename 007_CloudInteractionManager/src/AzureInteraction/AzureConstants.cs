namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// Size limits and recognized error strings for Azure block blob transfers.
    /// </summary>
    public class AzureConstants
    {
        //100MB per block to upload, with a total of 50,000 blocks
        public const long MaxAzureBlockBlobPartSize = 100000000;
        //5TB
        public const int MaxAzureBlockBlobSizeInTB = 5;
        //50,000 parts per upload
        public const long MaxPartsPerUploadAllowed = 50000;
        //5.497.558.138.880 bytes (5TiB max per blob)
        public const long AzuremaxObjectSizeAllowed = 5497558138880;

        public const string OperationTimeoutExceptionErrorMessage = "OperationTimedOut";
        public const string ServerBusyExceptionErrorMessage = "ServerBusy";

        /// <summary>
        /// 1048576 bytes is 1 MiB.
        /// </summary>
        public const int AzureStreamMinimumReadSizeInBytes = 1048576;
        public const int AzureBlobMaxBrowsingFiles = 100;
        /// <summary>
        /// Sentinel for a lookup that found no element.
        /// </summary>
        public const int ElementNotFoundValue = -1;
        /// <summary>
        /// Compared with the host name to tell the government region from the public one.
        /// </summary>
        public const string GovernmentRegionLoginPrefix = "usgovcloudapi";
        public const string PublicRegionLoginPrefix = "windows";
    }
}
