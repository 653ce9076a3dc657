/*
 * S3 validation input reused unchanged under the ActiveScale name.
 */
namespace Common.Models.ActiveScale
{
    public class ActiveScaleValidationInputModel : S3Compatible.S3ValidationInputModel
    {
    }
}
