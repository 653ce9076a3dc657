/*
 * Exception type for B2 replies with the unknown_code error, carrying the base HTTP exception's
 * message, code and status.
 */
namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The service answered with unknown_code.
    /// </summary>
    public class BackBlazeUnknownCodeException : BackBlazeHttpException
    {
        public BackBlazeUnknownCodeException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
