/*
 * Exception that stores the path of the replication item it concerns next to the error message.
 */
using System;

namespace ReplicatorCommon.Exceptions
{
    public class ReplicationItemAlreadyExistsException : Exception
    {
        public ReplicationItemAlreadyExistsException(string path, string errorMessage) : base(errorMessage)
        {
            ReplicationItemPath = path;
        }

        public string ReplicationItemPath { get; set; }
    }
}
