/*
 * Single location S3 at 1, so default zero names no member.
 */
namespace Common.Models.ActiveScale
{
    public enum ActiveScaleItemLocation
    {
        S3 = 1,
    }
}
