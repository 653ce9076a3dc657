using System;
using System.Linq;

namespace ReplicatorCommon
{
    /// <summary>
    /// One progress report per uploaded part; UploadId carries the id obtained at initialization so
    /// later parts and a resume can refer to the same upload. ChunkSize applies only to tier
    /// switching uploads.
    /// </summary>
    public class BaseReplicationItemUploadResponse
    {
        #region Progress params

        /// <summary>
        /// Filepath of file that is uploaded to cloud
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Addition info that is needed to replicate file from one cloud to another
        /// </summary>
        public string JobMetaInfo { get; set; }
        #endregion

        #region Common params

        /// <summary>
        /// Chunk size for switching tier uploads
        /// </summary>
        public long ChunkSize { get; set; }

        /// <summary>
        /// Original cloud offset of file part that was uploaded
        /// </summary>
        public long RangeStart { get; set; }

        /// <summary>
        /// Original length of file part that was uploaded
        /// </summary>
        public long RangeLength { get; set; }

        /// <summary>
        /// Part number of file that was uploaded
        /// </summary>
        public int PartNumber { get; set; }

        /// <summary>
        /// Upload id that was obtained on initializing step
        /// </summary>
        public string UploadId { get; set; }

        /// <summary>
        /// Upload progress percent for current uploadig return
        /// </summary>
        public double UploadProgress { get; set; }

        /// <summary>
        /// Is file uploading process was cancelled
        /// </summary>
        public bool IsCancelled { get; set; }

        /// <summary>
        /// Is there an error occured while uploading file
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Error message of uploading process
        /// </summary>
        public string ErrorMessage { get; set; }
        #endregion
    }
}
