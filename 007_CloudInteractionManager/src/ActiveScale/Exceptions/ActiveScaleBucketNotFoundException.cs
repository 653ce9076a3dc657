using System;

namespace CloudInteractionManager.ActiveScale.Exceptions
{
    /// <summary>
    /// Provides the exception to be thrown when the active scale S3 bucket is not found
    /// </summary>
    public class ActiveScaleBucketNotFoundException:Exception
    {
        /// <summary>
        /// Also thrown for PermanentRedirect responses and for root IOExceptions on upload, not
        /// only for a missing bucket.
        /// </summary>
        public ActiveScaleBucketNotFoundException(string errorMessage)
            : base(errorMessage)
        {
        }
    }
}
