using System;

namespace CloudInteractionManager.SimpleFileTransfer.Exceptions
{
    public class SimpleFileTransferDiskmarkNotFoundException : Exception
    {
        /// <summary>
        /// Message-only exception that the validator throws when the disk mark file cannot be read.
        /// </summary>
        public SimpleFileTransferDiskmarkNotFoundException(string errorMessage) : base(errorMessage)
        {           
        }     
    }
}
