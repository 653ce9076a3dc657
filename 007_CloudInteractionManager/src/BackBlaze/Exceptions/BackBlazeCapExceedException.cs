namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// A usage cap of the account is reached (cap_exceeded, download_cap_exceeded, storage_cap_exceeded).
    /// </summary>
    public class BackBlazeCapExceedException : BackBlazeHttpException
    {
        public BackBlazeCapExceedException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
