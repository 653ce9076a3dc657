/*
 * The S3 auth model base is reused unchanged under the Wasabi name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Wasabi
{
    public class WasabiAuthModel : S3AuthModelBase
    {
    }
}
