using System.Linq;
using Amazon;
using CloudInteractionManager.Managers;
using Common.Interfaces;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// Loads the Azure login regions from the configuration section named "Azure"; each value is
    /// a region's system name, as AzureRegionTypesEnum names it (windows, usgovcloudapi).
    /// </summary>
    public class AzureRegionEndpointManager : RegionEndpointManager
    {
        public AzureRegionEndpointManager(IConfiguration configuration, ILog logger) : base(configuration, logger, "Azure")
        {
        }

        /// <summary>
        /// The public cloud, which the Azure clients also use for any region they do not know.
        /// </summary>
        public override RegionEndpoint GetDefaultRegion()
        {
            return RegionEndpoints.FirstOrDefault(r => r.SystemName == AzureRegionTypesEnum.windows.ToString()) ?? base.GetDefaultRegion();
        }
    }
}
