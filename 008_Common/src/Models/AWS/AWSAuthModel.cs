/*
 * The S3 auth model base is reused unchanged under the AWS name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.AWS
{
    public class AWSAuthModel : S3AuthModelBase
    {
    }
}
