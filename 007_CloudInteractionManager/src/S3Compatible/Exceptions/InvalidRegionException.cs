/*
 * Exception holding only the message passed to its constructor.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class InvalidRegionException : Exception
    {
        public InvalidRegionException(string message) : base(message)
        {

        }
    }
}
