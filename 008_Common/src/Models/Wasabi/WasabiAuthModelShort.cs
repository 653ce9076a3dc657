/*
 * The short S3 auth model is reused unchanged under the Wasabi name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Wasabi
{
    public class WasabiAuthModelShort : S3AuthModelShortBase
    {
    }
}
