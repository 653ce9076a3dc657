/*
 * Bucket-missing exception whose ErrorMessage mirrors the base message; the validation helper
 * turns it into a BucketDoesNotExist result.
 */
using System;

namespace CloudInteractionManager.BackBlaze.Exceptions
{

    public class BackBlazeBucketNotFoundException : Exception
    {

        public BackBlazeBucketNotFoundException(string message) : base(message)
        {
            this.ErrorMessage = message;
        }

        public string ErrorMessage { get; set; }

        public string InnerExceptionMessage { get; set; }
    }
}
