/*
 * Collection of StorageGroup resources whose parameterless constructor supplies a fixed identifier
 * and display name to BaseCollection.
 */
using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Collection of storage groups
    /// </summary>
    [DataContract]
    public class StorageGroupCollection : BaseCollection<StorageGroup>
    {
        public static readonly string DefaultName = "Collection of Storage Groups";
        /// <summary>
        /// Identifier passed to BaseCollection, kept separate from the longer human-readable
        /// DefaultName.
        /// </summary>
        public static readonly string DefaultUid = "StorageGroups";

        public StorageGroupCollection() : base(DefaultUid, DefaultName)
        {
        }
    }
}
