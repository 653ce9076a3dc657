/*
 * The S3 auth model base is reused unchanged for generic S3-compatible storage.
 */
namespace Common.Models.S3Compatible
{
    public class S3CompatibleAuthModel : S3AuthModelBase
    {
    }
}
