/*
 * The S3 browsing parameters are reused unchanged for S3-compatible storage.
 */
namespace Common.Models.S3Compatible
{
    public class S3CompatibleBrowsingParametersModel : S3BrowsingParametersModel
    {
    }
}
