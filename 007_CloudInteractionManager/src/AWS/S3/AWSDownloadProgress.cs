using CloudInteractionManager.S3Compatible.Base;
using System;

namespace CloudInteractionManager.AWS.S3
{
    /// <summary>
    /// Progress object having 
    /// an additional field for backup process state progress piece.
    /// </summary>
    public class AWSDownloadProgress : S3DownloadProgress
    {
        /// <summary>
        /// Holds AWSDownloadProgressState values; callers cast it back, as HandleExceptionAsync
        /// does.
        /// </summary>
        public override object DownloadProgressState { get; set; }
    }
}
