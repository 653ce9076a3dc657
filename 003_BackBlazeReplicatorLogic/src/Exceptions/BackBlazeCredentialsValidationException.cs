using Common.Models;
using ReplicatorCommon.Exceptions;

namespace BackBlazeReplicatorLogic.Exceptions
{
    /// <summary>
    /// BackBlaze credentials, key capabilities or bucket did not pass validation.
    /// </summary>
    public class BackBlazeCredentialsValidationException : CredentialsValidationException
    {
        public BackBlazeCredentialsValidationException(CredentialsModelValidationResult validationResult, string message)
            : base(validationResult, message)
        {
        }
    }
}
