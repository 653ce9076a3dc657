/*
 * Reports a simple file transfer check as an error code kept in the inherited int Code, together
 * with a disk mark GUID and a flag saying whether a disk mark already exists.
 */
using System;

namespace Common.Models.SimpleFileTransfer
{
    public class SimpleFileTransferValidationResult : CredentialsModelValidationResult
    {
        /// <summary>
        /// Only the code is required; without the other arguments DiskMarkGuid is null and
        /// DiskMarkAlreadyExist is false.
        /// </summary>
        public SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes validationEnum, String diskMarkGuid = null, Boolean diskMarkAlreadyExist = false)
        {
            SimpleFileTransferValidationResultEnum = validationEnum;
            DiskMarkGuid = diskMarkGuid;
            DiskMarkAlreadyExist = diskMarkAlreadyExist;
        }

        /// <summary>
        /// Writes store the enum's int value in Code and reads cast it back, so both always show
        /// the same outcome.
        /// </summary>
        public CloudReplicatorValidationAndErrorCodes SimpleFileTransferValidationResultEnum
        {
            get => (CloudReplicatorValidationAndErrorCodes)Code;
            set => Code = (int)value;
        }
        public Boolean DiskMarkAlreadyExist { get; set; }
        public String DiskMarkGuid { get; set; }
    }
}
