/*
 * Numbers three provider download progress-state kinds, starting from zero.
 */
namespace DataAccessLayer.Enums
{
    public enum DownloadProgressStatesEnum
    {
        AWSDownloadProgressState = 0,
        SimpleFileTransferDownloadProgressState = 1,
        BackBlazeDownloadProgressState = 2,
    }
}
