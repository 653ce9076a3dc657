using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Address is kept as a string; only the prefix length is numeric.
    /// </summary>
    [DataContract]
    public class IPv6Address
    {
        /// <summary>
        /// The IPv6 address.
        /// </summary>
        [DataMember]
        public string Address { get; set; }

        /// <summary>
        /// The IPv6 address prefix length.
        /// </summary>
        [DataMember]
        public int PrefixLength { get; set; }

        /// <summary>
        /// The type of IPv6 address (stateless, SLAAC, DHCPv6, or static).
        /// </summary>
        [DataMember]
        public string AddressOrigin { get; set; }

        /// <summary>
        /// The state of the IPv6 address.
        /// </summary>
        [DataMember]
        public string AddressState { get; set; }
    }
}
