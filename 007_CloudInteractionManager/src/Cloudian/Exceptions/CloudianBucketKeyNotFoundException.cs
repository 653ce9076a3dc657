/*
 * Thrown by the part-upload processor when an S3 error carries the code NoSuchKey.
 */
using System;

namespace CloudInteractionManager.Cloudian.Exceptions
{
    public class CloudianBucketKeyNotFoundException : Exception
    {
        public CloudianBucketKeyNotFoundException(string error)
       : base(error)
        {
        }
    }
}
