/*
 * The base validation result reused unchanged for Cloudian.
 */
namespace Common.Models.Cloudian
{
    public class CloudianValidationResultModel : ValidationResultModelBase
    {
    }
}
