/*
 * Names the storage systems collection, whose members are computed as ComputerSystem cluster
 * objects parented to it, with a fixed uid and name.
 */
using System.Runtime.Serialization;

using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models
{
    [DataContract]
    public class StorageSystemCollection : BaseCollectionDynamic<ComputerSystem>
    {
        public const string DefaultName = "StorageSystem Collection";
        public const string DefaultUid = "StorageSystems";

        public StorageSystemCollection(): base(DefaultUid, DefaultName)
        {

        }
    }
}
