namespace AzureReplicatorLogic
{
    /// <summary>
    /// Response codes to check if it is possible to start upload.
    /// </summary>
    public enum AzureUploadRequestCheckResult
    {
        /// <summary>
        /// Everything is ok, you can start upload.
        /// </summary>
        Ok,

        /// <summary>
        /// Error https.
        /// </summary>
        Error = 2,

        /// <summary>
        /// No internet connection https.
        /// </summary>
        NoInternetConnection = 3,

        /// <summary>
        /// Replication is interrupted by the user https.
        /// </summary>
        Cancelled = 4,
    }
}
