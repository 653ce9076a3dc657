/*
 * Azure download states; archive and cool requests are separate from restore.
 */
namespace Common.Models.Azure
{
    public enum AzureDownloadProgressState
    {
        Unknown = 0,
        RestoreFromAzure = 1,
        RequestedFromArchive = 2,
        RequestedFromCool = 3,
    }
}
