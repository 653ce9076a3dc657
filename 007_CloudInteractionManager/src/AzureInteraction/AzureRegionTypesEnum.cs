/*
 * The two Azure region types this code recognises, spelled as shown.
 */
namespace CloudInteractionManager.AzureInteraction
{
    public enum AzureRegionTypesEnum
    {
        windows,
        usgovcloudapi
    }
}
