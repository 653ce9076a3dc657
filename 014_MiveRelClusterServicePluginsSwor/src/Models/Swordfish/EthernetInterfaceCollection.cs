/*
 * Collection of EthernetInterface resources, built with a fixed identifier, name and description.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class EthernetInterfaceCollection : BaseCollection<EthernetInterface>
    {
        public static readonly string DefaultName = "Ethernet Interface Collection";
        public static readonly string DefaultDescription = "No description";
        public static readonly string DefaultUid = "EthernetInterfaces";

        /// <summary>
        /// Uses the three-argument base constructor, unlike the other collections here, which pass
        /// only an identifier and a name.
        /// </summary>
        public EthernetInterfaceCollection() : base(DefaultUid, DefaultName, DefaultDescription)
        {

        }
    }
}
