/*
 * The S3 browsing parameters are reused unchanged under the ActiveScale name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.ActiveScale
{
    public class ActiveScaleBrowsingParametersModel : S3BrowsingParametersModel
    {
    }
}
