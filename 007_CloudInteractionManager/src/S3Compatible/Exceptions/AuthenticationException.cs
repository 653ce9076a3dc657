/*
 * Carries an authentication failure message, copied into ErrorMessage, plus an ErrorCode that the
 * constructor leaves at zero.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
            this.ErrorMessage = message;
        }

        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }
    }
}
