using S3GenericCloudReplicatorLogic.Interfaces;

namespace WasabiCloudReplicatorLogic.Interfaces
{
    /// <summary>
    /// Validation manager of the Wasabi replicator: the S3 validation contract with its region lists.
    /// </summary>
    public interface IWasabiValidationManager : IS3ValidationManager
    {
    }
}
