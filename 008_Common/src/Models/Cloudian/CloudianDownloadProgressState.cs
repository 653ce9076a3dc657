/*
 * Cloudian download states: Unknown as zero default, or restoring from S3.
 */
namespace Common.Models.Cloudian
{
    public enum CloudianDownloadProgressState
    {
        Unknown = 0,
        RestoreFromS3 = 1,
    }
}
