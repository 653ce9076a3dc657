/*
 * Exception with only a default constructor, so callers must set both message properties
 * themselves.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class InitialRequestException : Exception
    {
        public string ErrorMessage { get; set; }

        public string InnerExceptionMessage { get; set; }
    }
}
