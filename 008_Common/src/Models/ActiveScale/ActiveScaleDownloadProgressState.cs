/*
 * ActiveScale download states; Unknown is zero, the value of default.
 */
namespace Common.Models.ActiveScale
{
    public enum ActiveScaleDownloadProgressState
    {
        Unknown = 0,
        RestoreFromS3 = 1,
        Failed = 2,
    }
}
