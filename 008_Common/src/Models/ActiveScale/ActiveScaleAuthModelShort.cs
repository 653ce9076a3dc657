/*
 * The short S3 auth model is reused unchanged under the ActiveScale name.
 */
namespace Common.Models.ActiveScale
{
    public class ActiveScaleAuthModelShort : S3Compatible.S3AuthModelShortBase
    {
    }
}
