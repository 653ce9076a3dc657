using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using System.Runtime.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	/// <summary>
	/// Embedded redundancy entry; MinNumNeeded and MaxNumSupported are not checked against each
	/// other.
	/// </summary>
	[DataContract]
	public class Redundancy : BaseSwordfish
	{
		/// <summary>
		/// A reference to the redundancy sets of this redundancy entity.
		/// </summary>
		[DataMember]
		public BaseReference[] RedundancySet { get; set; }

		/// <summary>
		/// The redundancy mode of the {entity}.
		/// </summary>
		[DataMember]
		public string Mode { get; set; }

		/// <summary>
		/// The number of members required for {entity}.
		/// </summary>
		[DataMember]
		public int MinNumNeeded { get; set; }

		/// <summary>
		/// The number of members supported by {entity}.
		/// </summary>
		[DataMember]
		public int MaxNumSupported { get; set; }
	}
}
