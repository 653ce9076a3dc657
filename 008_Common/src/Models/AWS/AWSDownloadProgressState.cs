/*
 * AWS download states; Unknown is zero, the value of default.
 */
namespace Common.Models.AWS
{
    public enum AWSDownloadProgressState
    {
        Unknown = 0,
        RestoreFromS3 = 1,
        RequestedFromGlacier = 2,
        RestorationFailed = 3,
    }
}
