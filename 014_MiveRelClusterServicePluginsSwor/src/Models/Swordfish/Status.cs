using System.Runtime.Serialization;
using System.Xml.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// State is always written; Health and HealthRollUp are left out of XML while null.
    /// </summary>
    [DataContract]
    public class Status
    {
        /// <summary>
        /// The state of a resource or child resource.
        /// </summary>
        [DataMember]
        public string State { get; set; }

        /// <summary>
        /// The health state of this resource or child resource in the absence of the health state rollup.
        /// </summary>
        [DataMember]
        public string Health { get; set; }

        /// <summary>
        /// XmlSerializer Specified flag: a null Health is left out of output.
        /// </summary>
        [XmlIgnore]
        public bool HealthSpecified => Health != null;

        /// <summary>
        /// The overall health state from the views of this resource.
        /// </summary>
        [DataMember]
        public string HealthRollUp { get; set; }

        /// <summary>
        /// Same rule for HealthRollUp.
        /// </summary>
        [XmlIgnore]
        public bool HealthRollUpSpecified => HealthRollUp != null;
    }
}
