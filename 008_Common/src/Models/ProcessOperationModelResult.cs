/*
 * Wraps an operation outcome whose code lives in the int Code, with a typed enum view over it.
 */
namespace Common.Models
{
    public class ProcessOperationModelResult
    {
        public ProcessOperationModelResult(CloudReplicatorValidationAndErrorCodes validationEnum)
        {
            ProcessOperationModelResultEnum = validationEnum;
        }

        /// <summary>
        /// Setting stores the enum's int value in Code; a Code with no named member still reads
        /// back, cast to that number.
        /// </summary>
        public CloudReplicatorValidationAndErrorCodes ProcessOperationModelResultEnum
        {
            get => (CloudReplicatorValidationAndErrorCodes)Code;
            set => Code = (int)value;
        }

        public int Code { get; set; }
    }
}
