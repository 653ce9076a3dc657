/*
 * Exception type thrown below for NoSuchBucket, PermanentRedirect and some I/O failures.
 */
using System;

namespace CloudInteractionManager.Wasabi.Exceptions
{
    public class WasabiBucketNotFoundException : Exception
    {
        public WasabiBucketNotFoundException(string error) : base(error)
        {
        }
    }
}
