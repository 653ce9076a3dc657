/*
 * Wraps a single Data value as a serializable capacity resource.
 */
using System.Xml.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using System.Runtime.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContractAttribute()]
    public class Capacity
    {
        [DataMemberAttribute()]
        public Data Data { get; set; }
    }
}
