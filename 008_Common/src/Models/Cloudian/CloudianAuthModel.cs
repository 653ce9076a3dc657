/*
 * The S3 auth model base is reused unchanged under the Cloudian name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Cloudian
{
    public class CloudianAuthModel : S3AuthModelBase
    {
    }
}
