/*
 * Names the collection of Volume objects, whose members are computed from cluster objects parented
 * to it, using "Volumes" as uid and name.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models
{
    [DataContract()]
    public class VolumeCollection : BaseCollectionDynamic<Volume>
    {
        public const string DefaultName = "Volumes";
        public const string DefaultUid = "Volumes";

        public VolumeCollection()
            : base(DefaultUid, DefaultName)
        {
            
        }
    }
}
