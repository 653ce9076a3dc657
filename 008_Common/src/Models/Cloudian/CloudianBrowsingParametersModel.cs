/*
 * The S3 browsing parameters are reused unchanged under the Cloudian name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Cloudian
{
    public class CloudianBrowsingParametersModel : S3BrowsingParametersModel
    {
    }
}
