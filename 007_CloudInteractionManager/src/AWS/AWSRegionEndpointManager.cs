/*
 * Adds no behaviour of its own: it only passes the configuration, the logger and the "AWS"
 * provider key to RegionEndpointManager.
 */
using Common.Interfaces;
using CloudInteractionManager.Managers;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.AWS
{
    public class AWSRegionEndpointManager : RegionEndpointManager
    {
        public AWSRegionEndpointManager(IConfiguration configuration, ILog logger) : base(configuration, logger, "AWS")
        {
        }
    }
}
