/*
 * The base validation result reused unchanged for ActiveScale.
 */
namespace Common.Models.ActiveScale
{
    public class ActiveScaleValidationResultModel : ValidationResultModelBase
    {
    }
}
