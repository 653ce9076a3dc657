/*
 * Exception type that holds only a message, which it passes to the base Exception constructor.
 */
using System;

namespace CloudInteractionManager.Cloudian.Exceptions
{
    public class CopyDataFromCloudianStreamException : Exception
    {
        public CopyDataFromCloudianStreamException(string error)
       : base(error)
        {
        }
    }
}
