using System;

namespace ReplicatorCommon.Exceptions
{
    /// <summary>
    /// Occurs when already running download job has path equal or included in added path and adding new 
    /// download job is impossible.
    /// </summary>
    public class DownloadJobAlreadyRunningAndCannotBeAddedException : Exception
    {
        public DownloadJobAlreadyRunningAndCannotBeAddedException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
