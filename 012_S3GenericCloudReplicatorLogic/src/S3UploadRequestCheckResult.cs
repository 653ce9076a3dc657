/*
 * Codes for an upload-request check; FindInvalidUploads acts on them by value.
 */
namespace S3GenericCloudReplicatorLogic
{
    public enum S3UploadRequestCheckResult
    {
        Ok = 0,
        UploadIdDoesNotExist = 1,
        Error = 2,
        NoInternetConnection = 3,
        Cancelled = 4
    }
}
