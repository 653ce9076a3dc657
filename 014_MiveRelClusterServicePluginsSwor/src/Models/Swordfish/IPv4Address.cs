using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Values are kept as strings and are not parsed or validated here.
    /// </summary>
    [DataContract]
    public class IPv4Address
    {
        /// <summary>
        /// The IPv4 address.
        /// </summary>
        [DataMember]
        public string Address { get; set; }

        /// <summary>
        /// The IPv4 subnet mask.
        /// </summary>
        [DataMember]
        public string SubnetMask { get; set; }

        /// <summary>
        /// The source of the IPv4 address.
        /// </summary>
        [DataMember]
        public string AddressOrigin { get; set; }

        /// <summary>
        /// The IPv4 gateway for this address.
        /// </summary>
        [DataMember]
        public string Gateway { get; set; }
    }
}
