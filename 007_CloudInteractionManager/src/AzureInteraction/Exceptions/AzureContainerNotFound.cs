/*
 * Thrown by the container check when ExistsAsync reports no such container; it carries only a
 * message.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class AzureContainerNotFound : Exception
    {
        public AzureContainerNotFound(string errorMessage) : base(errorMessage)
        {
        }
    }
}
