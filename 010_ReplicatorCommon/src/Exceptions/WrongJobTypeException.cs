using System;

namespace ReplicatorCommon.Exceptions
{
    /// <summary>
    /// Occurs when job with certain wasn't found because its type were different
    /// (i.e. download job really had id 123 but its type wasn't download) 
    /// </summary>
    public class WrongJobTypeException : Exception
    {
        public WrongJobTypeException(string message) : base(message) { }
    }
}
