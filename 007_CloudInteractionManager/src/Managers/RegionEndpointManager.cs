/*
 * Builds the list of region endpoints from configuration under "RegionEndpoints" and then the
 * replicator name. Each child key becomes a display name and each value a system name. The
 * constructor fills RegionEndpoints once by calling the virtual GetAllEndpointRegions. Any failure
 * there is logged and leaves an empty list instead of failing construction. GetDefaultRegion
 * always returns US East 1 unless overridden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using CloudInteractionManager.Interfaces;
using Microsoft.Extensions.Configuration;
using Common.Interfaces;

namespace CloudInteractionManager.Managers
{
    public abstract class RegionEndpointManager : IRegionEndpointManager
    {
        protected RegionEndpointManager(IConfiguration configuration, ILog logger, string replicatorName)
        {
            // These assignments must come before InitializeRegionEndpoints, because it reads the
            // configuration, logger and replicator name. The virtual GetAllEndpointRegions runs
            // here, before any derived constructor body, so an override cannot rely on fields that
            // a subclass sets.
            Configuration = configuration;
            Logger = logger;
            ReplicatorName = replicatorName;
            RegionEndpoints = InitializeRegionEndpoints();
        }
 
        private string ReplicatorName { get; set; }
        private IConfiguration Configuration { get; set; }
        private ILog Logger { get; set; }

        public IEnumerable<RegionEndpoint> RegionEndpoints { get; private set; }

        public virtual List<RegionEndpoint> GetAllEndpointRegions()
        {
            List<RegionEndpoint> regionEndpoints = new List<RegionEndpoint>();

            try
            {
                // With no replicator name there is no configuration section to read, so an empty
                // list is returned.
                if (string.IsNullOrEmpty(ReplicatorName))
                {
                    return regionEndpoints;
                }

                var configuration = Configuration.GetSection("RegionEndpoints").GetSection(ReplicatorName)?.GetChildren();
                if (configuration != null)
                {
                    // The configuration key is passed as the display name and its value as the
                    // system name.
                    regionEndpoints = configuration.Select(item => CreateNewRegionEndpoint(item.Key, item.Value)).ToList();
                }
            }
            catch (Exception e)
            {
                Logger.LogError("GetAllEndpointRegions method failed. Error message: " + e.Message);
                // The error is rethrown after logging. When called from the constructor,
                // InitializeRegionEndpoints catches it.
                throw;
            }

            return regionEndpoints;
        }

        public virtual RegionEndpoint GetDefaultRegion()
        {
            return RegionEndpoint.USEast1;
        }

        private IEnumerable<RegionEndpoint> InitializeRegionEndpoints()
        {
            var result = new List<RegionEndpoint>();
            try
            {
                var regions = GetAllEndpointRegions();
                if (regions != null)
                {
                    result = regions;
                }

                return result;
            }
            catch (Exception e)
            {
                Logger.LogError("Method InitializeRegionEndpoints :: GetAllEndpointRegions failed. Error message: " + e.Message);
                // Errors are swallowed here, so a bad configuration leaves RegionEndpoints empty,
                // and later lookups by region find nothing.
                return result;
            }

        }

        private RegionEndpoint CreateNewRegionEndpoint(string displayName, string systemName)
        {
            try
            {
                // The endpoint is built through the non-public (string, string) constructor of
                // RegionEndpoint, found by reflection. If no such constructor exists, the
                // null-conditional Invoke yields null and that null is returned as the endpoint.
                var constructor = typeof(RegionEndpoint).GetConstructor
                    (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null,
                        new Type[] { typeof(string), typeof(string) }, null);
                var regionEndpoint = constructor?.Invoke(new object[] { systemName, displayName });

                return (RegionEndpoint)regionEndpoint;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
