/*
 * Names the collection of Chassis objects, whose members are computed from cluster objects
 * parented to it, with a fixed uid and name.
 */
using System.Runtime.Serialization;

using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models
{
    [DataContract]
    public class ChassisCollection : BaseCollectionDynamic<Chassis>
    {
        public const string DefaultName = "Chassis Collection";
        public const string DefaultUid = "Chassis";

        public ChassisCollection() : base(DefaultUid, DefaultName)
        {
        }
    }
}
