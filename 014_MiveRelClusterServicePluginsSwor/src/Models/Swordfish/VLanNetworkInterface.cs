/*
 * Defines a VLAN setting as an enable flag plus an int VLAN id, and a collection of these settings
 * with a default Uid and Name.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Mappers;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class VLanNetworkInterface : BaseSwordfish
    {
        [DataMember, UsedImplicitly]
        public bool VLANEnable { get; set; }
        
        [DataMember, UsedImplicitly]
        public int VLANId { get; set; }
    }
    
    [DataContract]
    public class VLanNetworkInterfaceCollection : BaseCollection<VLanNetworkInterface>
    {
        public static readonly string DefaultName = "VLAN Network Interface Collection";
        public static readonly string DefaultUid = "VLANs";

        /// <summary>
        /// Passes DefaultUid and DefaultName to the base constructor and leaves Description null.
        /// Initialize can later replace the Uid.
        /// </summary>
        public VLanNetworkInterfaceCollection()
            : base(DefaultUid, DefaultName)
        {
        }
    }
}
