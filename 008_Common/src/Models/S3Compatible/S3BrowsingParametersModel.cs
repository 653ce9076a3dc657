/*
 * Base browsing parameters reused unchanged for S3-style providers.
 */
namespace Common.Models.S3Compatible
{
    public class S3BrowsingParametersModel : BrowsingParametersModel
    {
    }
}
