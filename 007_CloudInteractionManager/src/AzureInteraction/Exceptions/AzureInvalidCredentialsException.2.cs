/*
 * Raised when a container check gets HTTP 403, carrying the innermost exception message.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class AzureInvalidCredentialsException : Exception
    {
        public AzureInvalidCredentialsException(string errorMessage) : base(errorMessage) { }
    }
}
