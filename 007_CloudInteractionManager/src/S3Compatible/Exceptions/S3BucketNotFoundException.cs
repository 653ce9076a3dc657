/*
 * Thrown for a missing bucket or for NoSuchBucket and PermanentRedirect errors. The constructor
 * mirrors the message into ErrorMessage, and InnerExceptionMessage stays unset.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class S3BucketNotFoundException : Exception
    {
        public S3BucketNotFoundException(string errorMessage) : base(errorMessage)
        {
            this.ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; set; }

        public string InnerExceptionMessage { get; set; }
    }
}
