/*
 * Collection of Endpoint resources; its constructor hands BaseCollection the same string,
 * Endpoints, as both identifier and display name.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Collection of endpoints
    /// </summary>
    [DataContract]
    public class EndpointCollection : BaseCollection<Endpoint>
    {
        public static readonly string DefaultName = "Endpoints";
        public static readonly string DefaultUid = "Endpoints";
        public EndpointCollection() : base(DefaultUid, DefaultName)
        {

        }
    }
}
