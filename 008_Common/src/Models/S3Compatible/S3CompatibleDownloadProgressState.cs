/*
 * S3-compatible download states, with Completed and NotFound outcomes besides restore.
 */
namespace Common.Models.S3Compatible
{
    public enum S3CompatibleDownloadProgressState
    {
        Unknown = 0,
        RestoreFromS3 = 1,
        Completed = 2,
        NotFound = 3,
    }
}
