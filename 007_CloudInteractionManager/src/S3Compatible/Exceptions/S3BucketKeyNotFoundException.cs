/*
 * Thrown when a key is absent from a bucket listing. The constructor copies the message into
 * ErrorMessage, while ErrorCode and InnerExceptionMessage stay unset.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class S3BucketKeyNotFoundException : Exception
    {
        public S3BucketKeyNotFoundException(string message) : base(message)
        {
            this.ErrorMessage = message;
        }

        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }

        public string InnerExceptionMessage { get; set; }
    }
}
