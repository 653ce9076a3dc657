/*
 * Wasabi download states: Unknown as zero default, or restoring from S3.
 */
namespace Common.Models.Wasabi
{
    public enum WasabiDownloadProgressState
    {
        Unknown = 0,
        RestoreFromS3 = 1,
    }
}
