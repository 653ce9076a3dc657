/*
 * Turns a validation result into the response model for the simple file transfer replicator. The
 * cast requires a SimpleFileTransferValidationResult and throws InvalidCastException otherwise.
 * The enum is sent twice, as its integer value and as its member name, along with the disk mark
 * GUID.
 */
using ReplicatorCommon.ControllerModels.Converters;
using Common.Models;
using Common.Models.SimpleFileTransfer;

namespace SimpleFileTransferReplicatorLogic.Controllers
{
    public class SimpleFileTransferConverters : ModelConverters
    {
        public override ValidationResultModelBase Convert(CredentialsModelValidationResult credentials)
        {
            var sftCredentials = (SimpleFileTransferValidationResult)credentials;
            var result = new SimpleFileTransferValidationResultModel()
            {
                ValidationCode = (int)sftCredentials.SimpleFileTransferValidationResultEnum,
                ValidationCodeStr = sftCredentials.SimpleFileTransferValidationResultEnum.ToString(),
                DiskMarkGuid = sftCredentials.DiskMarkGuid             
            };
            return result;
        }
    }
}
