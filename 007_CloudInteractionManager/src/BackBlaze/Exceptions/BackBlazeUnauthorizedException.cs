namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The key or the account is not accepted (unauthorized, invalid_application_key, unknown account), or a reply without a body.
    /// </summary>
    public class BackBlazeUnauthorizedException : BackBlazeHttpException
    {
        public BackBlazeUnauthorizedException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
