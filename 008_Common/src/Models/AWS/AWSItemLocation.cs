/*
 * AWS item location, S3 or Glacier; default zero names no member.
 */
namespace Common.Models.AWS
{
    public enum AWSItemLocation
    {
        S3 = 1,
        Glacier = 2
    }
}
