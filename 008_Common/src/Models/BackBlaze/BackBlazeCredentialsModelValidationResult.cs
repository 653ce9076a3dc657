/*
 * Reports a BackBlaze credential check as an error code and a message string. The enum property
 * has no storage of its own and maps onto the inherited int Code.
 */
using System;

namespace Common.Models.BackBlaze
{
    public class BackBlazeCredentialsModelValidationResult : CredentialsModelValidationResult
    {
        public BackBlazeCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes validationEnum, String message)
        {
            BackBlazeCredentialsModelValidationEnum = validationEnum;
            ErrorMessage = message;
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Writes cast the enum to int into Code and reads cast it back, so Code and this property
        /// always agree.
        /// </summary>
        public CloudReplicatorValidationAndErrorCodes BackBlazeCredentialsModelValidationEnum
        {
            get => (CloudReplicatorValidationAndErrorCodes)Code;
            set => Code = (int)value;
        }
    }
}
