using System.Runtime.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Models a collection of StoragePools for a Redfish implementation.
    /// </summary>
    [DataContract]
    public class StoragePoolsCollection : BaseCollection<StoragePool>
	{
        /// <summary>
        /// Declared const, unlike the static readonly fields of the other collections, so the value
        /// is copied into callers when compiled.
        /// </summary>
        public const string DefaultName = "StoragePools";
        public const string DefaultUid = "StoragePools";

		/// <summary>
		/// Name and uid share the same text.
		/// </summary>
		public StoragePoolsCollection() : base(DefaultUid, DefaultName) { }
    }
}
