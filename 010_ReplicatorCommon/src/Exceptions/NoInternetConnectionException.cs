/*
 * Exception carrying only a message, used to signal a missing internet connection.
 */
using System;

namespace ReplicatorCommon.Exceptions
{
    public class NoInternetConnectionException : Exception
    {
        public NoInternetConnectionException(string errorMessage): base(errorMessage)
        {
        }
    }
}
