using S3GenericCloudReplicatorLogic.Interfaces;

namespace AWSCloudReplicatorLogic.Interfaces
{
    /// <summary>
    /// Validation manager of the AWS replicator: the S3 validation contract with its region lists.
    /// </summary>
    public interface IAWSValidationManager : IS3ValidationManager
    {
    }
}
