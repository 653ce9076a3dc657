/*
 * Base browsing parameters reused unchanged for Azure.
 */
namespace Common.Models.Azure
{
    public class AzureBrowsingParametersModel
    : BrowsingParametersModel
    {
    }
}
