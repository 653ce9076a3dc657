using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// The symantics for the StorageGroup are described in SNIA SW 1.0
    /// </summary>
    [DataContract]
    public class StorageGroup : BaseSwordfish
    {
        /// <summary>
        /// Resource name
        /// </summary>
        [DataMember]
        public string ElementName { get; set; }

        /// <summary>
        /// Flag indicating whether or not this group is exposed to the host.
        /// </summary>
        [DataMember]
        public bool GroupExposed { get; set; }

        /// <summary>
        /// Flag indicating whether or not this group is consistent across the group.
        /// </summary>
        [DataMember]
        public bool GroupConsistent { get; set; }

        /// <summary>
        /// Enumeration indicating the permitted IO operations to the Storage Group from the host.
        /// </summary>
        [DataMember]
        public string IOAccessType { get; set; }

        /// <summary>
        /// Enumeration defining the access state of this storage group.
        /// </summary>
        [DataMember]
        public string AccessState { get; set; }

        /// <summary>
        /// Meta information about replicas that belong to this Storage Group.
        /// </summary>
        [DataMember]
        public ReplicaInfo[] ReplicaInfos { get; set; }

        /// <summary>
        /// The links to the related resources.
        /// </summary>
        [DataMember]
        public Links Links { get; set; }
    }
}
