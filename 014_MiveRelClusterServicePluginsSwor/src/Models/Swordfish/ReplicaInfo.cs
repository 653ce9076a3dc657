/*
 * Data-contract record of replica metadata held as plain strings; StorageGroup carries an array of
 * these records.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class ReplicaInfo
    {
        [DataMember]
        public string ReplicaState { get; set; }

        [DataMember]
        public string ReplicaType { get; set; }

        [DataMember]
        public string ReplicaSyncType { get; set; }

        [DataMember]
        public string ReplicaMethodology { get; set; }

        [DataMember]
        public string ReplicaProgressStatus { get; set; }

        /// <summary>
        /// Replica is a string here, not a BaseReference, so it serializes as a plain value rather
        /// than a link object.
        /// </summary>
        [DataMember]
        public string Replica { get; set; }

        [DataMember]
        public string ReplicaRole { get; set; }
    }
}
