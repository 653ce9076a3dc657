/*
 * Models a storage volume whose capacity is not stored but fetched from the cluster service each
 * time Capacity is read.
 */
using System.Linq;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Mappers;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class Volume : BaseSwordfish
    {
        [DataMember, UsedImplicitly]
        public Identifier[] Identifiers { get; set; }
        
        [DataMember, UsedImplicitly]
        public string Manufacturer { get; set; }
        
        [DataMember, UsedImplicitly]
        public ReplicaInfo ReplicaInfo { get; set; }
        
        [DataMember, UsedImplicitly]
        public long BlockSizeBytes { get; set; }
        
        [DataMember, UsedImplicitly]
        public Capacity Capacity
        {
            // Each read, including each serialization, asks the plugin's cluster service for stats
            // on this Id alone and maps the first result. First throws if the service returns no
            // entries.
            get { return CapacityMapper.DtoToCapacity(SwordfishPlugin.Instance.ClusterService.GetSpaceStatsForVirtualVolume(new[] { Id }).First()); }
        }
        
        [DataMember, UsedImplicitly]
        public Links Links { get; set; }
    }
}
