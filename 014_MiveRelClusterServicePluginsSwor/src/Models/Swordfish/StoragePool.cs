using System.Collections.Generic;
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Mappers;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using System.Linq;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// This class is used to represent a StoragePool resource for a Redfish implementation.
    /// </summary>
    [DataContract]
    public class StoragePool : BaseSwordfish
    {
        /// <summary>
        /// Size of an allocation block.
        /// </summary>
        [DataMember]
        public long BlockSizeBytes { get; set; }

        /// <summary>
        /// Capacity for a StoragePool.
        /// </summary>
        [DataMember]
        public Capacity Capacity => CapacityMapper.DtoToCapacity(
                SwordfishPlugin.Instance.ClusterService.GetSpaceStatsForStorageResource(Uid, new List<string>{ "4E19F23A-0A84-486C-A516-DF96140C7000" /* resource space */}).First());

        /// <summary>
        /// The links to the related resources.
        /// </summary>
        [DataMember]
        public Links Links { get; set; }
    }
}
