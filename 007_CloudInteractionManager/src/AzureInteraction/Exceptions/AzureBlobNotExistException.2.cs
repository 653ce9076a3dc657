/*
 * Raised by ValidateContainerAndBlobNameAndThrow when the named blob is missing from the
 * container.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class AzureBlobNotExistException : Exception
    {
        public AzureBlobNotExistException(string errorMessage) : base(errorMessage) { }
    }
}
