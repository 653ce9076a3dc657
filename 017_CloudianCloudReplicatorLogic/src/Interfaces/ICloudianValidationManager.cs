using S3GenericCloudReplicatorLogic.Interfaces;

namespace CloudianReplicatorLogic.Interfaces
{
    /// <summary>
    /// Validation manager of the Cloudian replicator.
    /// </summary>
    public interface ICloudianValidationManager : IS3ValidationManager
    {
    }
}
