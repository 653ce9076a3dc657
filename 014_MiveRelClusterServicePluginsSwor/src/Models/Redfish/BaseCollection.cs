/*
 * Generic collection resource that keeps its members as objects in memory and serializes them as a
 * count plus OData references, each made by appending the member's Uid to the collection's
 * ODataId. Subclasses pass default identity to the constructor, and Initialize then loads the
 * members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish
{
    [DataContract]
    public abstract class BaseCollection<T> : Base where T : Base
    {
        [XmlIgnore]
        public virtual List<Base> MembersObjects { get; set; }

        [DataMember(Name = "Members@odata.count")]
        public virtual int MembersCount { get { return MembersObjects.Count; } }

        [DataMember(Name = "Members")]
        public virtual List<BaseReference> MembersRef
        {
            // Null when no members are loaded. For example, ODataId "/a/VLANs" and Uid "7" give
            // "/a/VLANs/7".
            get { return MembersObjects?.Select(entry => new BaseReference { ODataId = ODataId + "/" + entry.Uid }).ToList(); }
        }

        [CanBeNull]
        public virtual T this[[NotNull] string id]
        {
            get { return MembersObjects.FirstOrDefault(entry => entry.Uid.Equals(id)) as T; }
        }

        protected BaseCollection(string uid = null, string name = null, string description = null)
        {
            Uid = uid;
            Name = name;
            Description = description;
        }

        public virtual void Initialize(IEnumerable<Base> collection, string uid)
        {
            MembersObjects = collection.ToList();
            // A null or empty uid keeps the constructor's Uid.
            if (!string.IsNullOrEmpty(uid))
                Uid = uid;
        }
    }
}
