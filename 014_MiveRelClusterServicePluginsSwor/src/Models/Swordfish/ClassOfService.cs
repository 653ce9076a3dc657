/*
 * Class-of-service resource with no members beyond those inherited from BaseSwordfish.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class ClassOfService : BaseSwordfish
    {
    }
}
