namespace CloudInteractionManager.BackBlaze.Exceptions
{
    /// <summary>
    /// The account needs a verified phone number first (missing_phone_number).
    /// </summary>
    public class BackBlazeMissingPhoneNumberException : BackBlazeHttpException
    {
        public BackBlazeMissingPhoneNumberException(string message, string errorCodeStr, int statusCode) :
            base(message, errorCodeStr, statusCode)
        {
        }
    }
}
