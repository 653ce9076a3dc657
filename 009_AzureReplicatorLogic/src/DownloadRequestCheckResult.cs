namespace AzureReplicatorLogic
{
    /// <summary>
    /// Codes of the check whether a download can start. The generic manager starts a download
    /// only on Ok (0); any other code finishes the job without downloading.
    /// </summary>
    public enum DownloadRequestCheckResult
    {
        /// <summary>
        /// Every blob can be read; the download can start.
        /// </summary>
        Ok = 0,

        /// <summary>
        /// Some blobs are still being moved out of the Archive or Cool tier.
        /// </summary>
        Restoring = 1,
    }
}
