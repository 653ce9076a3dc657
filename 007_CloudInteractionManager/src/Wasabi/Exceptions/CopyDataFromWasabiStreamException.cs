/*
 * Exception type that carries only a message, passed on to Exception.
 */
using System;

namespace CloudInteractionManager.Wasabi.Exceptions
{
    public class CopyDataFromWasabiStreamException : Exception
    {
        public CopyDataFromWasabiStreamException(string error) : base(error)
        {
        }
    }
}
