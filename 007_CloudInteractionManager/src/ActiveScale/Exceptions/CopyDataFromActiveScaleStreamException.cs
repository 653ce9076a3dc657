using System;

namespace CloudInteractionManager.ActiveScale.Exceptions
{
    /// <summary>
    /// Provides the exception to be thrown when the unexpexted errors of active scale are raised during the copying data from the stream
    /// </summary>
    public class CopyDataFromActiveScaleStreamException:Exception
    {
        /// <summary>
        /// Carries only a message. None of the files shown here throw it.
        /// </summary>
        public CopyDataFromActiveScaleStreamException(string errorMessage)
            : base(errorMessage)
        {
        }
    }
}
