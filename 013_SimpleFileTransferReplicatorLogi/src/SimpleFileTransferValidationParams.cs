/*
 * Options for ValidateCredentialsAndThrow. ValidateForFileBrowsing starts false, so the helper
 * receives true unless a caller sets it.
 */
using ReplicatorCommon;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferValidationParams : ValidationParamsBase
    {
        public SimpleFileTransferValidationParams()
        {
            ValidateForFileBrowsing = false;
        }
        public bool ValidateForFileBrowsing { get; set; }
    }
}
