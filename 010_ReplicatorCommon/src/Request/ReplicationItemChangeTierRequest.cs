using Common.Models;

namespace ReplicatorCommon.Request
{
    /// <summary>
    /// Class that represents request to change tier of one of replicatiable items
    /// </summary>
    public class ReplicationItemChangeTierRequest
    {
        /// <summary>
        /// Authentication settings for getting access to cloud
        /// </summary>
        public AuthModelBase AuthenticationSettings { get; set; }

        /// <summary>
        /// Name of file\part that  tier should be switched
        /// </summary>
        public string ItemName { get; set; }

        /// <summary>
        /// Path of file in cloud that should be downloaded
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Size of the replicatiable item
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Cancellation token for aborting request
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; set; }
    }
}
