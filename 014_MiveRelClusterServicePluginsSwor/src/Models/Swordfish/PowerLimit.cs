using System.Runtime.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	/// <summary>
	/// Watt limit, the action taken when it cannot be met, and correction time in milliseconds.
	/// </summary>
	[DataContract]
	public class PowerLimit
	{
		/// <summary>
		/// Power limit value.
		/// </summary>
		[DataMember]
		public int LimitInWatts { get; set; }

		/// <summary>
		/// Action to take if power limit can not be satisfied.
		/// </summary>
		[DataMember]
		public string LimitException { get; set; }

		/// <summary>
		/// Time required for limit to take affect.
		/// </summary>
		[DataMember]
		public int CorrectionInMs { get; set; }
	}
}
