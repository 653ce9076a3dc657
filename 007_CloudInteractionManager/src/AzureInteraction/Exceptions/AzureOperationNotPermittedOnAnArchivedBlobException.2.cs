/*
 * Raised when a blob stored under the local file's name is in the Archive tier.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class AzureOperationNotPermittedOnAnArchivedBlobException : Exception
    {
        public AzureOperationNotPermittedOnAnArchivedBlobException(string errorMessage) : base(errorMessage) { }
    }
}
