/*
 * Reports an Azure credential check as an error code and a message. The enum is not a field of its
 * own; it reads and writes the inherited int Code.
 */
namespace Common.Models.Azure
{
    public class AzureCredentialsModelValidationResult : CredentialsModelValidationResult
    {
        public AzureCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes validationEnum, string message)
        {
            AzureCredentialsModelValidationEnum = validationEnum;
            ErrorMessage = message;
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Setting stores the enum's int value in Code; getting casts Code back, so any int, even
        /// an unnamed value, reads back as that number.
        /// </summary>
        public CloudReplicatorValidationAndErrorCodes AzureCredentialsModelValidationEnum
        {
            get => (CloudReplicatorValidationAndErrorCodes)Code;
            set => Code = (int)value;
        }
    }
}
