/*
 * Bucket types with lowercase member names; allPublic is zero, the default.
 */
namespace Common.Models.BackBlaze
{
    public enum BackBlazeBucketTypeEnum
    {
        allPublic = 0,
        allPrivate = 1,
        snapshot = 2,
        otherType = 3
    }
}
