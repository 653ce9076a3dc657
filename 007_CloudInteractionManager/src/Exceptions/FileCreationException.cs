/*
 * Exception for file-creation failures that also exposes its message through a settable
 * ErrorMessage property.
 */
using System;

namespace CloudInteractionManager.Exceptions
{
    public class FileCreationException : Exception
    {
        public FileCreationException(string errorMessage) : base(errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; set; }
    }
}
