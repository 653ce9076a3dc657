/*
 * The base validation result reused unchanged for Wasabi.
 */
namespace Common.Models.Wasabi
{
    public class WasabiValidationResultModel : ValidationResultModelBase
    {
    }
}
