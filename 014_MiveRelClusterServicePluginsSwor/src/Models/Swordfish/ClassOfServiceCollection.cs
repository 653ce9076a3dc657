/*
 * Collection of ClassOfService resources whose constructor passes fixed identifier and
 * display-name defaults to BaseCollection.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Collection of class of service
    /// </summary>
    [DataContract]
    public class ClassOfServiceCollection : BaseCollection<ClassOfService>
    {
        public static readonly string DefaultName = "ClassOfService Collection";
        public static readonly string DefaultUid = "ClassesOfService";
        /// <summary>
        /// Parameterless, so every new collection gets DefaultUid and DefaultName, passed
        /// identifier first, then name.
        /// </summary>
        public ClassOfServiceCollection() : base(DefaultUid, DefaultName)
        {

        }
    }
}
