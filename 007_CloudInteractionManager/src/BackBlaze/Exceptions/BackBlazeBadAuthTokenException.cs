namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The authorization token is not valid (bad_auth_token).
    /// </summary>
    public class BackBlazeBadAuthTokenException : BackBlazeHttpException
    {
        public BackBlazeBadAuthTokenException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
