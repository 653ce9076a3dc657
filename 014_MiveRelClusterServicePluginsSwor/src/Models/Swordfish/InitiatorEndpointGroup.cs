using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// The symantics for the InitiatorEndpointGroup are described in SNIA SW 1.0
    /// </summary>
    [DataContract]
    public class InitiatorEndpointGroup : BaseSwordfish
    {
        /// <summary>
        /// The links to the related resources.
        /// </summary>
        [DataMember]
        public Links Links { get; set; }
    }
}
