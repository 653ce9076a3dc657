/*
 * Defines the link object serialized as an @odata.id member, which the models use to point at
 * other resources.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable EmptyConstructor

#pragma warning disable 1591

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish
{

	[DataContract]
	public class BaseReference
	{
		[DataMember(Name = "@odata.id")]
		public string ODataId { get; set; }

		[XmlIgnore]
		public bool ODataIdSpecified => ODataId != null;

		public BaseReference() { }

		public BaseReference(Base obj)
		{
			// Copies the target's ODataId at construction; a null target leaves ODataId null.
			ODataId = obj != null ? obj.ODataId : null;
		}
	}

	public class Sessions : BaseReference
	{
		public Sessions()
		{
			// The path ends in the runtime type name, which is 'Sessions' here.
			ODataId = "/redfish/v1/SessionService/" + GetType().Name;
		}
	}


}
