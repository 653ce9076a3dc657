/*
 * Raised by S3ValidationHelper when S3 reports an InvalidAccessKeyId error code.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message) : base(message)
        {

        }
    }
}
