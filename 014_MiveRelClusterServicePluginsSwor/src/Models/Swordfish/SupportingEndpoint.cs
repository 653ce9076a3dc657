/*
 * Entry of Endpoint.SupportingEndpoints that pairs a connection id, typed object, with a reference
 * to the connected endpoint.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class SupportingEndpoint
    {
        [DataMember]
        public object ConnectionID { get; set; }

        [DataMember]
        public BaseReference ConnectedEndpoint { get; set; }
    }
}
