/*
 * Exception carrying only a message; its type name identifies the condition.
 */
using System;

namespace ReplicatorCommon.Exceptions
{
    public class ParameterNotFoundInConfigException : Exception
    {
        public ParameterNotFoundInConfigException(string message) : base(message) { }
    }
}
