/*
 * Single location S3 at 1, so default zero names no member.
 */
namespace Common.Models.Wasabi
{
    public enum WasabiItemLocation
    {
        S3 = 1,
    }
}
