/*
 * The base validation result reused unchanged for Azure.
 */
namespace Common.Models.Azure
{
    public class AzureValidationResultModel 
    : ValidationResultModelBase
    {
    }
}
