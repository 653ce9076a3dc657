/*
 * The S3 browsing parameters are reused unchanged under the Wasabi name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Wasabi
{
    public class WasabiBrowsingParametersModel : S3BrowsingParametersModel
    {
    }
}
