using System;

namespace CloudInteractionManager.SimpleFileTransfer.Exceptions
{
    public class SimpleFileTransferIsNotDiskRootPathException : Exception
    {
        /// <summary>
        /// Message-only exception; the validator maps it to the PathIsNotDiskRoot result code.
        /// </summary>
        public SimpleFileTransferIsNotDiskRootPathException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
