using S3GenericCloudReplicatorLogic.Interfaces;

namespace ActiveScaleCloudReplicatorLogic.Interfaces
{
    /// <summary>
    /// ActiveScale validation manager, resolved by name under "ActiveScaleCloudReplicator".
    /// </summary>
    public interface IActiveScaleValidationManager : IS3ValidationManager
    {
    }
}
