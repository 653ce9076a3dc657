using System;

namespace CloudInteractionManager.BackBlaze.Exceptions
{

    /// <summary>
    /// When copying from BackBlaze intermediate stream
    /// </summary>
    public class CopyDataFromBackBlazeStreamException : Exception
    {

        /// <summary>
        /// Carries only a message and no inner exception.
        /// </summary>
        public CopyDataFromBackBlazeStreamException(string message) : base(message)
        {
        }

    }
}
