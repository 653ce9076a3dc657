using CloudInteractionManager.S3Compatible;

namespace CloudInteractionManager.ActiveScale
{
    /// <summary>
    /// Adds nothing to S3UploadProgress. It exists so the generic pipeline has a distinct progress
    /// type for ActiveScale.
    /// </summary>
    public class ActiveScaleUploadProgress:S3UploadProgress
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveScaleUploadProgress"/> class.
        /// </summary>
        public ActiveScaleUploadProgress()
        {
        }
    }
}
