/*
 * The short S3 auth model is reused unchanged under the Cloudian name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Cloudian
{
    public class CloudianAuthModelShort : S3AuthModelShortBase
    {
    }
}
