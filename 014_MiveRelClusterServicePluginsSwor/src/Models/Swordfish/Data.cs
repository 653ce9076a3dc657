/*
 * Data-contract pair of byte counts, both long, so sizes past the int range still fit.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class Data
    {
        [DataMember]
        public long AllocatedBytes { get; set; }

        [DataMember]
        public long ConsumedBytes { get; set; }
    }
}
