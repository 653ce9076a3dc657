/*
 * Empty subclass of BaseSwordfish that adds no members of its own.
 */
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish
{
    public class System1 : BaseSwordfish
    {
    }
}
