/*
 * Names the collection of StorageService objects, whose members are computed from cluster objects
 * parented to it, with a fixed uid and display name.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models
{
    [DataContract]
    public class StorageServiceCollection: BaseCollectionDynamic<StorageService>
    {
        public const string DefaultName = "StorageServices Collection";
        public const string DefaultUid = "StorageServices";

        public StorageServiceCollection() : base(DefaultUid, DefaultName)
        {
        }
    }
}
