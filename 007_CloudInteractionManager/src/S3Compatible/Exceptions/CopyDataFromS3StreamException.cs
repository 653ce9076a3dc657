/*
 * Exception whose only content is the message passed to its constructor.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class CopyDataFromS3StreamException : Exception
    {
        public CopyDataFromS3StreamException(string error) : base(error)
        {
        }
    }
}
