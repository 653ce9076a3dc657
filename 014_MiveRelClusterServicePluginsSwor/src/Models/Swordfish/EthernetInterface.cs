using System.Runtime.Serialization;
using System.Xml.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Ethernet interface resource; the VLAN collection is held directly but exposed only as a
    /// link.
    /// </summary>
    [DataContract]
    public class EthernetInterface : BaseSwordfish
    {
        // Отключаем авторские права, так как данный объект взят из проекта Redfish 
        // (https://github.com/DMTF/Redfish), а не спецификации Swordfish (https://www.snia.org/swordfish)
        public override string RedfishCopyright => null;

        /// <summary>
        /// The factory configured hardware MAC address of the Ethernet interface.
        /// </summary>
        [DataMember]
        public string FactoryMACAddress { get; set; }

        /// <summary>
        /// The configured MAC address of the Ethernet interface.
        /// </summary>
        [DataMember]
        public string MACAddress { get; set; }

        /// <summary>
        /// The connected link speed of this interface in Mbps.
        /// </summary>
        [DataMember]
        public int SpeedMbps { get; set; }

        /// <summary>
        /// Indicates whether the network interface is in full duplex mode.
        /// </summary>
        [DataMember]
        public bool FullDuplex { get; set; }

        /// <summary>
        /// The local IPv4 host name of the network interface (not fully qualified).
        /// </summary>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// The fully qualified domain name of the network interface.
        /// </summary>
        [DataMember]
        public string FQDN { get; set; }

        /// <summary>
        /// The IPv6 default gateway address that is currently in use on this interface.
        /// </summary>
        [DataMember]
        public string IPv6DefaultGateway { get; set; }

        /// <summary>
        /// The DNS name servers currently configured for this interface.
        /// </summary>
        [DataMember]
        public string[] NameServers { get; set; }

        /// <summary>
        /// The IPv4 addresses that are assigned to this network interface.
        /// </summary>
        [DataMember]
        public IPv4Address[] IPv4Addresses { get; set; }

        /// <summary>
        /// The IPv6 addresses that are assigned to this network interface.
        /// </summary>
        [DataMember]
        public IPv6Address[] IPv6Addresses { get; set; }

        /// <summary>
        /// A reference to the collection of VLANs for this interface.
        /// </summary>
        [DataMember]
        public BaseReference VLANs {
            // Always emits a reference; the id is null when no VLAN collection is attached.
            get { return new BaseReference { ODataId = VLANsCollection?.ODataId }; }
        }

        /// <summary>
        /// A link to the collection of VLANs for this interface.
        /// </summary>
        [XmlIgnore]
        public VLanNetworkInterfaceCollection VLANsCollection { get; set; }
    }
}
