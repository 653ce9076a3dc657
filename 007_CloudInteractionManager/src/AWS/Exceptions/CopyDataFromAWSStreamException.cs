/*
 * Exception the download processor retries on, raised when copying from an AWS stream fails.
 */
using System;

namespace CloudInteractionManager.AWS.Exceptions
{
    public class CopyDataFromAWSStreamException : System.Exception
    {
        public CopyDataFromAWSStreamException(string message) : base(message)
        {
        }
    }
}
