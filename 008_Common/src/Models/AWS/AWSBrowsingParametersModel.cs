/*
 * The S3 browsing parameters are reused unchanged under the AWS name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.AWS
{
    public class AWSBrowsingParametersModel : S3BrowsingParametersModel
    {
    }
}
