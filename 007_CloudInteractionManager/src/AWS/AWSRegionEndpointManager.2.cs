/*
 * Binds the shared region endpoint logic to the "AWS" key, passing the configuration and logger
 * straight to the base class.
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
