/*
 * Exposes the known AWS SDK region endpoints as a sequence and as a list, plus a default region.
 */
using Amazon;
using System.Collections.Generic;

namespace CloudInteractionManager.Interfaces
{
    public interface IRegionEndpointManager
    {
        IEnumerable<RegionEndpoint> RegionEndpoints { get; }

        List<RegionEndpoint> GetAllEndpointRegions();

        RegionEndpoint GetDefaultRegion();
    }
}
