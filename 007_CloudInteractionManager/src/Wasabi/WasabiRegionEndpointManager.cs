/*
 * Passes configuration, logger and the fixed name "Wasabi" to RegionEndpointManager, adding no
 * behaviour of its own.
 */
using Microsoft.Extensions.Configuration;
using CloudInteractionManager.Managers;
using Common.Interfaces;

namespace CloudInteractionManager.Wasabi
{
	public class WasabiRegionEndpointManager : RegionEndpointManager
	{
		public WasabiRegionEndpointManager(IConfiguration configuration, ILog logger) : base(configuration, logger, "Wasabi")
		{
		}
	}
}
