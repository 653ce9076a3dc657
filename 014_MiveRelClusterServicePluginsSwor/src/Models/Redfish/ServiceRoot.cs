/*
 * Defines the Redfish service root. Its link properties are computed on each read from its own
 * ODataId, so every top-level collection path hangs off '/redfish/v1'.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish
{

	[DataContract]
	public class ServiceRoot : Swordfish.BaseSwordfish
	{
		public const string ServiceRootId = "RootService";
		public const string ODataIdRoot = "redfish/v1";
		/// <summary>
		/// This getter-only override ignores the inherited setter, so Uid always reads
		/// '/redfish/v1'. With no parent or custom id, ODataId is '/redfish/v1' as well, while the
		/// Id member reports 'RootService'.
		/// </summary>
		public override string Uid => "/" + ODataIdRoot;

		public override string Id { get { return ServiceRootId; } }

		[DataMember]
		public string RedfishVersion { get; set; }

		[DataMember(Name = "UUID")]
		public string Uuid { get; set; }

		/// <summary>
		/// Each read returns a new reference, for example '/redfish/v1/Systems'.
		/// </summary>
		[DataMember]
		public BaseReference Systems { get { return new BaseReference { ODataId = ODataId + "/Systems" }; } }

		[DataMember]
		public BaseReference StorageSystems { get { return new BaseReference { ODataId = ODataId + "/StorageSystems" }; } }

		[DataMember]
		public BaseReference StorageServices { get { return new BaseReference { ODataId = ODataId + "/StorageServices" }; } }

		[DataMember]
		public BaseReference Chassis { get { return new BaseReference { ODataId = ODataId + "/Chassis" }; } }

		[DataMember]
		public BaseReference Managers { get { return new BaseReference { ODataId = ODataId + "/Managers" }; } }

		[DataMember]
		public BaseReference Tasks { get { return new BaseReference { ODataId = ODataId + "/Tasks" }; } }

		[DataMember]
		public BaseReference SessionService { get { return new BaseReference { ODataId = ODataId + "/SessionService" }; } }

		[DataMember]
		public BaseReference AccountService { get { return new BaseReference { ODataId = ODataId + "/AccountService" }; } }

		[DataMember]
		public BaseReference EventService { get { return new BaseReference { ODataId = ODataId + "/EventService" }; } }

		/// <summary>
		/// Links carries only the sessions reference, '/redfish/v1/SessionService/Sessions'.
		/// </summary>
		[DataMember]
		public Links Links { get { return new Links { Sessions = new BaseReference{ODataId = ODataId + "/SessionService/Sessions"} }; } }

		public ServiceRoot()
		{
			Uid = ServiceRootId;
			Name = "Root Service";
			RedfishVersion = "1.0.2";
			// Uses the runtime type name, giving '#ServiceRoot.v1_0_2.ServiceRoot' for this class.
			ODataType = "#" + GetType().Name + ".v1_0_2." + GetType().Name;
		}
	}
}
