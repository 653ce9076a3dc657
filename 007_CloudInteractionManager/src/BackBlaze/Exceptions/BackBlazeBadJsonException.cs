namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The service could not read the request body (bad_json).
    /// </summary>
    public class BackBlazeBadJsonException : BackBlazeHttpException
    {
        public BackBlazeBadJsonException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
