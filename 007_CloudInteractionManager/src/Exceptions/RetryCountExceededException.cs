using System;

namespace CloudInteractionManager.Exceptions
{
    /// <summary>
    /// A transfer gave up after its retries ran out.
    /// </summary>
    public class RetryCountExceededException : Exception
    {
        public RetryCountExceededException(string message) : base(message)
        {
        }

        public RetryCountExceededException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
