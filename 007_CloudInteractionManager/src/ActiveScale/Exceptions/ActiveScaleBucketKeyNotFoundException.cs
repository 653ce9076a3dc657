using System;

namespace CloudInteractionManager.ActiveScale.Exceptions
{
    /// <summary>
    /// Provides exception to be thrown when the object key is not found in the bucket
    /// </summary>
    public class ActiveScaleBucketKeyNotFoundException : Exception
    {
        /// <summary>
        /// Carries only a message, and no inner exception, so the original cause is lost when code
        /// converts to this type.
        /// </summary>
        public ActiveScaleBucketKeyNotFoundException(string error)
            : base(error)
        {
        }
    }
}
