using System.Runtime.Serialization;
using System.Xml.Serialization;

using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContractAttribute()]
    public class BaseSwordfish: Base
    {
        /// <summary>
        /// Hides the base constant of the same name; code reading it through Base still gets the
        /// base value.
        /// </summary>
        new public const string SwordfishCopyrightText = "Copyright 2015-2016 SNIA. All rights reserved.";

        [DataMemberAttribute()]
        public Status Status { get; set; }
        [XmlIgnoreAttribute()]
        public bool StatusSpecified { get { return this.Status != null; } }

        [DataMemberAttribute(Order = 2, Name = "@Redfish.Copyright")]
        public override string RedfishCopyright { get; set; } = SwordfishCopyrightText;
    }
}
