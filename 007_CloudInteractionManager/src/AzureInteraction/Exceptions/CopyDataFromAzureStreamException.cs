/*
 * A plain Exception subclass that adds only a message constructor, so that callers can catch it by
 * type.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class CopyDataFromAzureStreamException : Exception
    {
        public CopyDataFromAzureStreamException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
