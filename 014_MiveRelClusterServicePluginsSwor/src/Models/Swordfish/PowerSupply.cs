using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	/// <summary>
	/// Each property pairs with a Specified flag, so unset values are left out of XML.
	/// </summary>
	[DataContract]
	public class PowerSupply : BaseSwordfish
	{
        /// <summary>
        /// Power supply type (AC or DC).
        /// </summary>
        [DataMember]
		public string PowerSupplyType { get; set; }
		/// <summary>
		/// Strings count as unset when null; an empty string is still written.
		/// </summary>
		[XmlIgnore]
		public bool PowerSupplyTypeSpecified => PowerSupplyType != null;

        /// <summary>
        /// Line input voltage at which the power supply is operating.
        /// </summary>
        [DataMember]
		public string LineInputVoltageType { get; set; }
		[XmlIgnore]
		public bool LineInputVoltageTypeSpecified => LineInputVoltageType != null;

        /// <summary>
        /// Line input voltage at which the power supply is operating.
        /// </summary>
        [DataMember]
		public int LineInputVoltage { get; set; }
		/// <summary>
		/// Numeric fields treat 0 as unset, so a real reading of 0 is left out of XML.
		/// </summary>
		[XmlIgnore]
		public bool LineInputVoltageSpecified => LineInputVoltage != 0;

        /// <summary>
        /// Maximum capacity of this Power Supply.
        /// </summary>
        [DataMember]
		public int PowerCapacityWatts { get; set; }
		[XmlIgnore]
		public bool PowerCapacityWattsSpecified => PowerCapacityWatts != 0;

        /// <summary>
        /// Power output in watts reported on this Power Supply.
        /// </summary>
        [DataMember]
		public int LastPowerOutputWatts { get; set; }
		[XmlIgnore]
		public bool LastPowerOutputWattsSpecified => LastPowerOutputWatts != 0;

        /// <summary>
        /// Model number of the Power Supply.
        /// </summary>
        [DataMember]
		public string Model { get; set; }
		[XmlIgnore]
		public bool ModelSpecified => Model != null;

        /// <summary>
        /// Firmware version for this Power Supply.
        /// </summary>
        [DataMember]
		public string FirmwareVersion { get; set; }
		[XmlIgnore]
		public bool FirmwareVersionSpecified => FirmwareVersion != null;

        /// <summary>
        /// The serial number of this Power Supply.
        /// </summary>
        [DataMember]
		public string SerialNumber { get; set; }
		[XmlIgnore]
		public bool SerialNumberSpecified => SerialNumber != null;

        /// <summary>
        /// The part number for this Power Supply.
        /// </summary>
        [DataMember]
		public string PartNumber { get; set; }
		[XmlIgnore]
		public bool PartNumberSpecified => PartNumber != null;

        /// <summary>
        /// The spare part number of the Power Supply.
        /// </summary>
        [DataMember]
		public string SparePartNumber { get; set; }
		[XmlIgnore]
		public bool SparePartNumberSpecified => SparePartNumber != null;

        /// <summary>
        /// Any FRUs that are associated or subordinate to this Power Supply.
        /// </summary>
        [DataMember]
		public BaseReference[] RelatedItem { get; set; }
		/// <summary>
		/// An empty array still counts as specified and is written.
		/// </summary>
		[XmlIgnore]
		public bool RelatedItemSpecified => RelatedItem != null;

        /// <summary>
        /// Redundancy information for the power supplies.
        /// </summary>
        [DataMember]
		public BaseReference[] Redundancy { get; set; }
		[XmlIgnore]
		public bool RedundancySpecified => Redundancy != null;
	}
}
