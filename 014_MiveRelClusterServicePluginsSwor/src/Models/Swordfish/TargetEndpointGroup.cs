/*
 * Defines a target endpoint group holding endpoint references, and its collection type, which
 * starts with a fixed default Uid and Name.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class TargetEndpointGroup : BaseSwordfish
    {
        [DataMember, UsedImplicitly]
        public BaseReference[] Endpoints { get; set; }
    }

    [DataContract]
    public class TargetEndpointGroupCollection : BaseCollection<TargetEndpointGroup>
    {
        public static readonly string DefaultName = "Collection of Target Endpoint Groups";
        public static readonly string DefaultUid = "TargetEndpointGroups";

        /// <summary>
        /// Initialize can later replace DefaultUid with a non-empty uid, while the Name stays.
        /// </summary>
        public TargetEndpointGroupCollection()
            : base(DefaultUid, DefaultName)
        {
        }
    }
}
