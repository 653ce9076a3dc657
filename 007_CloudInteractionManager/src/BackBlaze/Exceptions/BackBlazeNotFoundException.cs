namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The file, bucket or address does not exist (not_found, or status 404).
    /// </summary>
    public class BackBlazeNotFoundException : BackBlazeHttpException
    {
        public BackBlazeNotFoundException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
