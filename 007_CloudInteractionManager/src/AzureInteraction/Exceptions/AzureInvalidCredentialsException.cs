/*
 * Thrown when a container check is refused with HTTP 403, using the innermost exception's message.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class AzureInvalidCredentialsException : Exception
    {
        public AzureInvalidCredentialsException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
