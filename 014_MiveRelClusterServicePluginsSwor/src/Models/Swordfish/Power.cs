using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	/// <summary>
	/// Each embedded array is held in an XmlIgnore field and passed through
	/// PreprocessEmbeddedCollection when serialized.
	/// </summary>
	[DataContract]
	public class Power : BaseSwordfish
	{
		/// <summary>
		/// This is the definition for power control function (power reading and limiting)
		/// for chassis.
		/// </summary>
		[XmlIgnore]
		public PowerControl[] PowerControlObjects;
		/// <summary>
		/// Read-only; fill PowerControlObjects, not this property.
		/// </summary>
		[DataMember]
		public PowerControl[] PowerControl
		{
			get
			{
				// The property name is passed so the embedded members can be given paths under
				// this array.
				return PreprocessEmbeddedCollection(nameof(PowerControl), PowerControlObjects);
			}
		}

		//Поля PowerControl2, PowerControl4 опущены.

		/// <summary>
		/// This is the definition for voltage (Volt) sensor. Only a single Voltage is
		/// expected to be associated with a given Chassis.  Additional instances
		/// should utilize the Sensor schema directly.
		/// </summary>
		[XmlIgnore]
		public Voltage[] VoltagesObjects;
		[DataMember]
		public Voltage[] Voltages
		{
			get
			{
				// Processed the same way as PowerControl, keyed by its own name.
				return PreprocessEmbeddedCollection(nameof(Voltages), VoltagesObjects);
			}
		}

		//Поле Voltages2 опущено.

		/// <summary>
		/// This is the schema definition for the Power Supply associated with a chassis.
		/// This resource is used to represent a power supply for a Redfish implementation.
		/// </summary>
		[XmlIgnore]
		public PowerSupply[] PowerSuppliesObjects;
		[DataMember]
		public PowerSupply[] PowerSupplies
		{
			get
			{
				// Processed the same way as PowerControl.
				return PreprocessEmbeddedCollection(nameof(PowerSupplies), PowerSuppliesObjects);
			}
		}

		[XmlIgnore]
		public Redundancy[] RedundancyObjects;
		[DataMember]
		public Redundancy[] Redundancy
		{
			get
			{
				// Processed the same way as PowerControl.
				return PreprocessEmbeddedCollection(nameof(Redundancy), RedundancyObjects);
			}
		}
	}
}
