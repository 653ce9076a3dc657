/*
 * Exception for an object key missing from a bucket. The message is also kept in ErrorMessage;
 * ErrorCode and InnerExceptionMessage stay unset unless a caller sets them.
 */
using Amazon.Runtime;
using CloudInteractionManager.S3Compatible.Exceptions;
using System;

namespace CloudInteractionManager.AWS.Exceptions
{
    public class AWSBucketKeyNotFoundException : Exception
    {
        public AWSBucketKeyNotFoundException(string message) : base(message)
        {
            ErrorMessage = message;
        }

        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }
        public string InnerExceptionMessage { get; set; }
    }
}
