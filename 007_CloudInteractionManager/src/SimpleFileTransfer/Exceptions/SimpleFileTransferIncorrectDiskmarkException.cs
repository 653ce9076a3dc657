using System;

namespace CloudInteractionManager.SimpleFileTransfer.Exceptions
{
    public class SimpleFileTransferIncorrectDiskmarkException : Exception
    {
        /// <summary>
        /// Message-only exception, thrown when the disk mark GUID differs from the one in the
        /// credentials.
        /// </summary>
        public SimpleFileTransferIncorrectDiskmarkException(string errorMessage) : base(errorMessage)
        {
        }      
    }
}
