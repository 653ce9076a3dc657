using System.Runtime.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	/// <summary>
	/// Consumption statistics over IntervalInMin minutes, in watts.
	/// </summary>
	[DataContract]
	public class PowerMetrics
	{
		/// <summary>
		/// The time interval over which power management metrics has been calculated.
		/// </summary>
		[DataMember]
		public int IntervalInMin { get; set; }

		/// <summary>
		/// Minimum power consumption level during the measured interval, in Watts.
		/// </summary>
		[DataMember]
		public int MinConsumedWatts { get; set; }

		/// <summary>
		/// Maximum power consumption level during the measured interval, in Watts.
		/// </summary>
		[DataMember]
		public int MaxConsumedWatts { get; set; }

		/// <summary>
		/// Average power consumption level measured during the measured interval, in Watts.
		/// </summary>
		[DataMember]
		public int AverageConsumedWatts { get; set; }
	}
}
