using Common.Models;
using System.Collections.Generic;
using System.Linq;

namespace ReplicatorCommon
{
    /// <summary>
    /// Describes one chunked upload; UploadId and UploadedPartsNumbers let an interrupted upload
    /// resume without resending finished parts. FilePath may be empty when replicating by copy
    /// link.
    /// </summary>
    public class ReplicationItemUploadRequest
    {
        /// <summary>
        /// Authentication parameters for access to cloud that is called
        /// </summary>
        public AuthModelBase AuthenticationSettings { get; set; }

        /// <summary>
        /// Addition info that is need for uploading files from one cloud to another
        /// </summary>
        public string JobMetaInfo { get; set; }

        /// <summary>
        /// Path of file that should be uploaded.There is a way for replicating file by copylink
        /// In this case there is no need to provide filepath field
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Upload id of file that is uploading. This parameter is need for gdrive uploading and for
        /// switch tier uploading process
        /// </summary>
        public string UploadId { get; set; }

        /// <summary>
        /// List of parts of file that were already uploaded and should not be uploaded again
        /// </summary>
        public List<int> UploadedPartsNumbers { get; set; }

        /// <summary>
        /// Part size of file chunk that should be uploaded
        /// </summary>
        public long PartSize { get; set; }

        /// <summary>
        /// Filesize of this file
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Cancellation token that is used for aborting uploading process
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; set; }
    }
}
