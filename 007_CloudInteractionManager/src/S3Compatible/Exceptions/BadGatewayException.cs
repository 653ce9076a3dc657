/*
 * Raised by S3ValidationHelper when S3 returns a BadGateway error code.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class BadGatewayException : Exception
    {
        public BadGatewayException(string message) : base(message)
        {

        }
    }
}
