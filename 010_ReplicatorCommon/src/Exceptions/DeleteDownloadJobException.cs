/*
 * Exception carrying only a message, for failed download job deletion.
 */
using System;

namespace ReplicatorCommon.Exceptions
{
    public class DeleteDownloadJobException : Exception
    {
        public DeleteDownloadJobException(string message) : base(message) { }
    }
}
