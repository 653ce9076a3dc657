using System;

namespace CloudInteractionManager.SimpleFileTransfer.Exceptions
{
    /// <summary>
    /// Carries a message only; the upload processor answers it by raising its timeout and retrying.
    /// </summary>
    public class CopyDataFromSimpleFileTransferStreamException : Exception
    {
        public CopyDataFromSimpleFileTransferStreamException(string error)
            : base(error)
        {
        }      
    }
}
