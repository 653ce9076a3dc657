using CloudInteractionManager.S3CompatibleBase.S3;
using Common.EventArgs;

namespace CloudInteractionManager.S3Compatible.Base
{
    /// <summary>
    /// Progress for one finished part; RangeStart and RangeSize describe the range itself, while
    /// PartSize and PartNumber place it in the part grid of the whole file.
    /// </summary>
    public abstract class S3DownloadProgress : ReplicationItemDownloadEventArgs
    {
        /// <summary>
        ///     Multipart main download progress
        /// </summary>
        public DownloadType DownloadType { get; set; }

        /// <summary>
        ///     Part range start
        /// </summary>
        public long RangeStart { get; set; }

        /// <summary>
        ///     Part size
        /// </summary>
        public long RangeSize { get; set; }

        /// <summary>
        ///     Current part size
        /// </summary>
        public long PartSize { get; set; }

        /// <summary>
        ///     Number of part
        /// </summary>
        public int PartNumber { get; set; }

        public string Bucket { get; set; }
        /// <summary>
        /// Holds a state set by the processor, such as the archive-restore state when no parts are
        /// downloaded.
        /// </summary>
        public virtual object DownloadProgressState { get; set; }
    }
}
