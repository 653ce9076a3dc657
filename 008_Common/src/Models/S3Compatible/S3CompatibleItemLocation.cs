/*
 * Single location S3 at 1, so default zero names no member.
 */
namespace Common.Models.S3Compatible
{
    public enum S3CompatibleItemLocation
    {
        S3 = 1,
    }
}
