/*
 * Thrown for an innermost IOException or the NoSuchBucket S3 code during part uploads.
 */
using System;

namespace CloudInteractionManager.Cloudian.Exceptions
{
    public class CloudianBucketNotFoundException : Exception
    {
        public CloudianBucketNotFoundException(string error)
       : base(error)
        {
        }
    }
}
