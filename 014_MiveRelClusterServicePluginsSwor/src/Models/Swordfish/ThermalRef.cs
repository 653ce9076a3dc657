/*
 * Subclass of BaseReference that declares no members of its own.
 */
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	public class ThermalRef : BaseReference
	{

	}
}
