/*
 * The S3 auth model base is reused unchanged under the ActiveScale name.
 */
namespace Common.Models.ActiveScale
{
    public class ActiveScaleAuthModel : Models.S3Compatible.S3AuthModelBase
    {
    }
}
