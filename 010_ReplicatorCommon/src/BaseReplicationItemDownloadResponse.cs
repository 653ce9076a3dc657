using System;
using System.Linq;

namespace ReplicatorCommon
{
    /// <summary>
    /// One progress report per downloaded part; callers collect these and treat the one with the
    /// highest ProgressPercent as the latest. RangeStart and RangeLength locate the part in the
    /// cloud file, e.g. part 3 of 8 MB parts starts at 16 MB.
    /// </summary>
    public class BaseReplicationItemDownloadResponse
    {
        #region Progress params

        /// <summary>
        /// Filepath of file in cloud that is downloaded to local disk
        /// </summary>
        public string Filepath { get; set; }

        /// <summary>
        /// Addition info that is needed to replicate file from one cloud to another
        /// </summary>
        public string JobMetaInfo { get; set; }
        #endregion

        #region Common params
        /// <summary>
        /// Download progress percent for current downloadig return
        /// </summary>
        public double ProgressPercent { get; set; }

        /// <summary>
        /// Original cloud offset of file part that was downloaded
        /// </summary>
        public long RangeStart { get; set; }

        /// <summary>
        /// Original length of file part that was downloaded
        /// </summary>
        public long RangeLength { get; set; }

        /// <summary>
        /// Part number of file that was downloaded
        /// </summary>
        public int PartNumber { get; set; }

        /// <summary>
        /// Filepart size that was downloaded
        /// </summary>
        public long PartSize { get; set; }

        /// <summary>
        /// Transfering state of file that was downloaded
        /// </summary>
        public int DownloadProgressState { get; set; }

        /// <summary>
        /// Is file downloading process was cancelled
        /// </summary>
        public bool IsCancelled { get; set; }

        /// <summary>
        /// Is there an error occured while downloading file
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Error message of downloading process
        /// </summary>
        public string ErrorMessage { get; set; }
        #endregion
    }
}
