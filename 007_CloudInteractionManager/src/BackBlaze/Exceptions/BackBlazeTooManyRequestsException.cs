namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The service asks to slow down (too_many_requests).
    /// </summary>
    public class BackBlazeTooManyRequestsException : BackBlazeHttpException
    {
        public BackBlazeTooManyRequestsException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
