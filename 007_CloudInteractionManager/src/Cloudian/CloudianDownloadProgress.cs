/*
 * Cloudian download progress type, identical to S3DownloadProgress, used as the download
 * processor's progress type.
 */
using CloudInteractionManager.S3Compatible.Base;

namespace CloudInteractionManager.Cloudian
{
    public class CloudianDownloadProgress : S3DownloadProgress
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public CloudianDownloadProgress()
        {
        }
        #endregion
    }
}
