/*
 * Provides the shared base of the Redfish models: a data contract whose @odata.id is built from
 * the Uid chain of its parents unless a custom id overrides it. It also holds helpers that form
 * '#/' fragment references to embedded members. Each *Specified flag reports whether its member
 * has a value, following the XmlSerializer naming pattern.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish
{
	[DataContract]
	public class Base
	{
		// ReSharper disable once MemberCanBeProtected.Global
		[XmlIgnore]
		public virtual string Uid { get; set; } = string.Empty;

		/// <summary>
		/// When non-empty, this replaces the computed path as ODataId; PreprocessEmbeddedCollection
		/// sets it for embedded members.
		/// </summary>
		[XmlIgnore]
		public string CustomODataId;

		[XmlIgnore]
		public Base Parent { get; set; }

		private string _redfishCopyright = RedfishCopyrightText;

		public const string RedfishCopyrightText = "Copyright 2014-2016 Distributed Management Task Force, Inc. (DMTF). For the full DMTF copyright policy, see http://www.dmtf.org/about/policies/copyright.";

		// 0

		[DataMember(Name = "@odata.context", Order = 0)]
		public string ODataContext { get; set; }

		[XmlIgnore]
		public bool ODataContextSpecified => ODataContext != null;

		// 1

		[DataMember(Name = "@odata.id", Order = 1)]
		public virtual string ODataId
		{
			get
			{
				if (!string.IsNullOrEmpty(CustomODataId))
				{
					return CustomODataId;
				}
				// Walks up the parents, prefixing each Uid with '/'. For example, Uid 'Thermal'
				// under 'StorageChassis1' with no further parent yields 'StorageChassis1/Thermal'.
				// The path is recomputed on every read.
				Base cParent = Parent;
				var answer = Uid ?? string.Empty;
				while (cParent != null)
				{
					answer = cParent.Uid + "/" + answer;
					cParent = cParent.Parent;
				}
				return answer;
			}
		}

		// 2

		[DataMember(Name = "@Redfish.Copyright", Order = 2)]
		public virtual string RedfishCopyright
		{
			get { return MemberId != null ? null : _redfishCopyright; }
			set { _redfishCopyright = value; }
		}

		[XmlIgnore]
		public bool RedfishCopyrightSpecified => RedfishCopyright != null && string.IsNullOrEmpty(MemberId);

		// 3

		[DataMember(Name = "@odata.type", Order = 3)]
		public string ODataType { get; set; }

		[XmlIgnore]
		public bool ODataTypeSpecified => ODataType != null;

		// 4

		[DataMember(Name = "Id", Order = 4)]
		public virtual string Id => Uid;

		[XmlIgnore]
		public bool IdSpecified => !string.IsNullOrEmpty(Id);

		// 5

		[DataMember(Order = 5)]
		public string Name { get; set; }

		[XmlIgnore]
		public bool NameSpecified => Name != null;

		// 6

		[DataMember]
		public string Description { get; set; }

		[XmlIgnore]
		public bool DescriptionSpecified => Description != null;

		// 7

		[DataMember]
		public string MemberId { get; set; }

		[DataMember]
		public BaseReference Oem { get; set; }

		[XmlIgnore]
		public bool OemSpecified => Oem != null;

		[XmlIgnore]
		public bool MemberIdSpecified => MemberId != null;

		[XmlIgnore]
		public string MemberPlacementPath { get; set; } = null;

		public virtual bool IsValid()
		{
			return true;
		}

		public BaseReference GenerateLocalReference(string localProperyName, string memberId)
		{
			return GenerateLocalReference(ODataId, localProperyName, memberId);
		}

		public static BaseReference GenerateLocalReference(string odataId, string localProperyName, string memberId)
		{
			var t = new BaseReference();
			// Appends a fragment to the id: 'StorageChassis1/Thermal' with 'Fans' and '0' gives
			// 'StorageChassis1/Thermal#/Fans/0'.
			t.ODataId = odataId + "#/" + localProperyName + "/" + memberId;
			return t;
		}

		protected T[] PreprocessEmbeddedCollection<T>(string localProperyName, T[] collection) where T : Base
		{
			// T is a class, so newEntry is the same object and the input entries themselves get
			// CustomODataId set. A null collection returns null.
			return collection?.Select(entry => { var newEntry = entry; newEntry.CustomODataId = GenerateLocalReference(localProperyName, entry.MemberId).ODataId; return newEntry; }).ToArray();
		}
	}

}
