/*
 * Collection of InitiatorEndpointGroup resources, created with a fixed identifier and display
 * name.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Collection of Initiator Endpoint Groups
    /// </summary>
    [DataContract]
    public class InitiatorEndpointGroupCollection : BaseCollection<InitiatorEndpointGroup>
    {
        /// <summary>
        /// The display name is singular while the identifier, InitiatorEndpointGroups, is plural;
        /// they are separate values passed to BaseCollection.
        /// </summary>
        public static readonly string DefaultName = "InitiatorEndpointGroup";
        public static readonly string DefaultUid = "InitiatorEndpointGroups";
        public InitiatorEndpointGroupCollection() : base(DefaultUid, DefaultName)
        {

        }
    }
}
