/*
 * Plain exception type that carries only a caller-supplied error message and no extra fields.
 */
using System;

namespace CloudInteractionManager.AzureInteraction.Exceptions
{
    public class CopyDataFromAzureStreamException : Exception
    {
        public CopyDataFromAzureStreamException(string errorMessage) : base(errorMessage) { }
    }
}
