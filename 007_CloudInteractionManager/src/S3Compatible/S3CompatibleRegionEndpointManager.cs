/*
 * Region endpoint manager for S3-compatible storage; it passes the fixed key "S3Compatible" with
 * configuration and logger to RegionEndpointManager.
 */
using Common.Interfaces;
using CloudInteractionManager.Managers;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleRegionEndpointManager : RegionEndpointManager
    {
        public S3CompatibleRegionEndpointManager(IConfiguration configuration, ILog logger)
            : base(configuration, logger, "S3Compatible") { }
    }
}
