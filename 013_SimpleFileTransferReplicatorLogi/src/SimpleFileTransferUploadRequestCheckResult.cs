/*
 * Two-state outcome of checking an upload request: Ok or Error.
 */
namespace SimpleFileTransferReplicatorLogic
{
    public enum SimpleFileTransferUploadRequestCheckResult
    {
        Ok,
        Error
    }
}
