using S3GenericCloudReplicatorLogic.Interfaces;

namespace S3CompatibleCloudReplicatorLogic.Interfaces
{
  /// <summary>
  /// S3-compatible validation manager, resolved by name under "S3CompatibleCloudReplicator".
  /// </summary>
  public interface IS3CompatibleValidationManager : IS3ValidationManager
  {
  }
}
