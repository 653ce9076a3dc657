/*
 * Thrown by ValidatePathWithContainerAndThrow when the blob that matches a local file's name is in
 * the Archive access tier.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class AzureOperationNotPermittedOnAnArchivedBlobException : Exception
    {
        public AzureOperationNotPermittedOnAnArchivedBlobException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
