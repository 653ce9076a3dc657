using System;

namespace CloudInteractionManager.SimpleFileTransfer.Exceptions
{
    public class SimpleFileTransferAuthenticationException : Exception
    {
        /// <summary>
        /// Message-only exception, thrown when the transfer credentials specify no storage path.
        /// </summary>
        public SimpleFileTransferAuthenticationException(string message) : base(message)
        {
        }
    }
}
