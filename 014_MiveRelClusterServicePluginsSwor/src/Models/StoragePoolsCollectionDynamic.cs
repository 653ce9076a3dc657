/*
 * Names the collection of StoragePool objects, whose members are computed from cluster objects
 * parented to it, using "StoragePools" as both uid and name.
 */
using System.Runtime.Serialization;

using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models
{
    [DataContract]
    public class StoragePoolsCollectionDynamic : BaseCollectionDynamic<StoragePool>
    {
        public const string DefaultName = "StoragePools";
        public const string DefaultUid = "StoragePools";

        public StoragePoolsCollectionDynamic()
            : base(DefaultUid, DefaultName)
        {
        }
    }
}
