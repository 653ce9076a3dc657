/*
 * Exception for a missing bucket that also keeps its message in ErrorMessage. The part processors
 * here throw it for NoSuchBucket and for I/O failures.
 */
using Amazon.Runtime;
using CloudInteractionManager.S3Compatible.Exceptions;
using System;

namespace CloudInteractionManager.AWS.Exceptions
{
    public class AWSBucketNotFoundException : Exception
    {
        public AWSBucketNotFoundException(string errorMessage) : base(errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; set; }
        public string InnerExceptionMessage { get; set; }
    }
}
