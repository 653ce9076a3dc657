/*
 * Exception that keeps the credentials validation result next to its message, so a handler can
 * report the detailed outcome.
 */
using Common.Models;
using System;

namespace ReplicatorCommon.Exceptions
{
    public class CredentialsValidationException : Exception
    {
        public CredentialsValidationException(CredentialsModelValidationResult validationResult, string message):
            base(message)
        {
            this.ValidationResult = validationResult;
        }

        public CredentialsModelValidationResult ValidationResult { get; set; }
    }
}
