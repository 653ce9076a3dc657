namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The service timed out waiting for the request (request_timeout).
    /// </summary>
    public class BackBlazeRequestTimeoutException : BackBlazeHttpException
    {
        public BackBlazeRequestTimeoutException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
