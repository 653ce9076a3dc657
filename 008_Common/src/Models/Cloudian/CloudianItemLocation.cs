/*
 * Single location S3 at 1, so default zero names no member.
 */
namespace Common.Models.Cloudian
{
    public enum CloudianItemLocation
    {
        S3 = 1,
    }
}
