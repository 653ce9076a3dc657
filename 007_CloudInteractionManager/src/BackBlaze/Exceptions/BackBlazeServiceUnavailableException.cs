namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The service is busy or failed inside (service_unavailable, internal_error); the call may be repeated.
    /// </summary>
    public class BackBlazeServiceUnavailableException : BackBlazeHttpException
    {
        public BackBlazeServiceUnavailableException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
