/*
 * Data-contract model of an endpoint, holding its identifiers, role, port numbers and supporting
 * endpoints, each emitted as a data member.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// The Endpoint schema describes endpoint resources that represent the
    /// source or destination of network connections.
    /// </summary>
    [DataContract]
    public class Endpoint : BaseSwordfish
    {
        [DataMember]
        public Identifier[] Identifiers { get; set; }

        [DataMember]
        public bool BroadcastResetSupported { get; set; }

        [DataMember]
        public string EndpointRole { get; set; }

        [DataMember]
        public int RelativePortIdentifier { get; set; }

        [DataMember]
        public int TargetPortGroupIdentifier { get; set; }

        /// <summary>
        /// XmlSerializer reads this Specified flag to decide whether to write
        /// TargetPortGroupIdentifier, so a value of 0 is left out of XML output; for example, 0
        /// gives false and 5 gives true.
        /// </summary>
        [XmlIgnore]
        public bool TargetPortGroupIdentifierSpecified => TargetPortGroupIdentifier != 0;

        [DataMember]
        public SupportingEndpoint[] SupportingEndpoints { get; set; }

    }
}
