/*
 * Picks the download path; values run 0, 1, 2, so default(DownloadType) is TransferUtility.
 */
namespace CloudInteractionManager.S3CompatibleBase.S3
{
    public enum DownloadType
    {
        TransferUtility = 0,
        Multipart,
        Glacier
    }
}
