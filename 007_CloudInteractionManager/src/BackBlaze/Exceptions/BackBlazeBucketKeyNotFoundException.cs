/*
 * Raised when a listing finds no matching key in a bucket. ErrorMessage copies the constructor
 * message, and the constructor leaves InnerExceptionMessage unset.
 */
using System;

namespace CloudInteractionManager.BackBlaze.Exceptions
{

    public class BackBlazeBucketKeyNotFoundException : Exception
    {

        public BackBlazeBucketKeyNotFoundException(string message) : base(message)
        {
            this.ErrorMessage = message;
        }

        public string ErrorMessage { get; set; }

        public string InnerExceptionMessage { get; set; }
    }
}
