/*
 * The short S3 auth model is reused unchanged under the AWS name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.AWS
{
    public class AWSAuthModelShort : S3AuthModelShortBase
    {
    }
}
