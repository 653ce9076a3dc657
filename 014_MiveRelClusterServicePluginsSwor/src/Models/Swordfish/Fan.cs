using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using System.Runtime.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
	/// <summary>
	/// Fan reading and thresholds in RPM; the int defaults of 0 are serialized as real values,
	/// because these properties have no Specified flags.
	/// </summary>
	[DataContract]
	public class Fan : BaseSwordfish
	{
		//Поля PartNumber, SparePartNumber опущены.
		/// <summary>
		/// The name of the fan.
		/// </summary>
		[DataMember]
		public string FanName { get; set; }

		/// <summary>
		/// The physical context of the fan.
		/// </summary>
		[DataMember]
		public string PhysicalContext { get; set; }

		/// <summary>
		/// The speed of the fan.
		/// </summary>
		[DataMember]
		public int ReadingRPM { get; set; }

		/// <summary>
		/// Throttling begins above this watermark.
		/// </summary>
		[DataMember]
		public int UpperThresholdNonCritical { get; set; }

		/// <summary>
		/// System shutdown begins above this watermark.
		/// </summary>
		[DataMember]
		public int UpperThresholdCritical { get; set; }

		/// <summary>
		/// Any self-preservation actions available are taken above this watermark.
		/// </summary>
		[DataMember]
		public int UpperThresholdFatal { get; set; }

		/// <summary>
		/// Throttling begins below this watermark.
		/// </summary>
		[DataMember]
		public int LowerThresholdNonCritical { get; set; }

		/// <summary>
		/// System shutdown begins below this watermark.
		/// </summary>
		[DataMember]
		public int LowerThresholdCritical { get; set; }

		/// <summary>
		/// Any self-preservation actions available are taken below this watermark.
		/// </summary>
		[DataMember]
		public int LowerThresholdFatal { get; set; }

		/// <summary>
		/// The minimum speed possible.
		/// </summary>
		[DataMember]
		public int MinReadingRange { get; set; }

		/// <summary>
		/// The maximum speed possible.
		/// </summary>
		[DataMember]
		public int MaxReadingRange { get; set; }

		/// <summary>
		/// The redundancy information for this fan.
		/// </summary>
		[DataMember]
		public BaseReference[] Redundancy { get; set; }

		/// <summary>
		/// Any related resources.
		/// </summary>
		[DataMember]
		public BaseReference[] RelatedItem { get; set; }
	}
}
