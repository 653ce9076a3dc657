namespace SimpleFileTransferReplicatorLogic
{
    /// <summary>
    /// Codes of DownloadAdditionCheckResult.Code: 0 lets the download start.
    /// </summary>
    public static class DownloadAdditionCheckResultCode
    {
        public const int Ok = 0;
    }
}
