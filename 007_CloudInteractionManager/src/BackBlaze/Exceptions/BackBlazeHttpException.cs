/*
 * Base exception for HTTP failures, holding a text error code and a status cast from any int, even
 * an undefined value such as 0. Empty returns a BackBlazeUnauthorizedException with a null message
 * and code and the given status.
 */
using System;
using System.Net;

namespace CloudInteractionManager.BackBlaze.Exceptions
{
    public class BackBlazeHttpException : Exception
    {

        public BackBlazeHttpException(string message, string errorCodeStr, int statusCode) :
            base(message)
        {
            this.ErrorCodeStr = errorCodeStr;
            this.StatusCode = (HttpStatusCode)statusCode;
        }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorCodeStr { get; set; }

        public static BackBlazeHttpException Empty(int httpCode = 0)
        {
            return new BackBlazeUnauthorizedException(null, null, httpCode);
        }

    }
}
