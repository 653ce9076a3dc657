using Common.Models;
using System.Collections.Generic;
using System.Linq;

namespace ReplicatorCommon
{
    /// <summary>
    /// Describes one chunked download of a cloud file; resuming works by listing already downloaded
    /// part numbers so only the rest is fetched.
    /// </summary>
    public class ReplicationItemDownloadRequest
    {
        /// <summary>
        /// Authentication settings for getting access to cloud
        /// </summary>
        public AuthModelBase AuthenticationSettings { get; set; }

        /// <summary>
        /// Addition info that is need for uploading files from one cloud to another
        /// </summary>
        public string JobMetaInfo { get; set; }

        /// <summary>
        /// Path of file in cloud that should be downloaded
        /// </summary>
        public string OriginalFilePath { get; set; }

        /// <summary>
        /// Where to download file to
        /// </summary>
        public string DownloadToFilePath { get; set; }

        /// <summary>
        /// List of parts of file that were already downloaded
        /// </summary>
        public List<int> DownloadedPartsNumbers { get; set; }

        /// <summary>
        /// Part size of file chunk that should be downloaded
        /// </summary>
        public long PartSize { get; set; }

        /// <summary>
        /// Filesize of this file
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Cancellation token that is used for aborting downloading process
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; set; }
    }
}
