/*
 * Exception type thrown below when NoSuchKey is reported or a key is missing.
 */
using System;

namespace CloudInteractionManager.Wasabi.Exceptions
{
    public class WasabiBucketKeyNotFoundException : Exception
    {
        public WasabiBucketKeyNotFoundException(string error) : base(error)
        {
        }
    }
}
