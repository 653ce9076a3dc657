/*
 * The short S3 auth model is reused unchanged for generic S3-compatible storage.
 */
namespace Common.Models.S3Compatible
{
    public class S3CompatibleAuthModelShort : S3AuthModelShortBase
    {
    }
}
