using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using System.Runtime.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	/// <summary>
	/// All watt values are int, and 0 is serialized as a real reading.
	/// </summary>
	[DataContract]
	public class PowerControl : BaseSwordfish
	{
		//Поля MemberID, PhysicalContext опущены.

		/// <summary>
		/// Power being consumed by the chassis, in Watts.
		/// </summary>
		[DataMember]
		public int PowerConsumedWatts { get; set; }

		/// <summary>
		/// Power requested by the chassis infrastructure (may not yet be consumed), in Watts.
		/// </summary>
		[DataMember]
		public int PowerRequestedWatts { get; set; }

		/// <summary>
		/// Power currently available to the chassis from the power supplies, in Watts.
		/// </summary>
		[DataMember]
		public int PowerAvailableWatts { get; set; }

		/// <summary>
		/// Power managed by the chassis infrastructure, in Watts.
		/// </summary>
		[DataMember]
		public int PowerCapacityWatts { get; set; }

		/// <summary>
		/// Power that is not in use but is reserved for use by this chassis, in Watts.
		/// </summary>
		[DataMember]
		public int PowerAllocatedWatts { get; set; }

		/// <summary>
		/// Power management metrics over a defined time interval.
		/// </summary>
		[DataMember]
		public PowerMetrics PowerMetrics { get; set; }

		/// <summary>
		/// Power limit.
		/// </summary>
		[DataMember]
		public PowerLimit PowerLimit { get; set; }

		/// <summary>
		/// An array of links to resources or objects that are related to this power control object.
		/// </summary>
		[DataMember]
		public BaseReference[] RelatedItem { get; set; }
	}
}
