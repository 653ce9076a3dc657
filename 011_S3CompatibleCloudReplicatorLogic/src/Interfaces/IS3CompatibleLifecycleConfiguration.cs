using S3GenericCloudReplicatorLogic.Interfaces;

namespace S3CompatibleCloudReplicatorLogic.Interfaces
{
  /// <summary>
  /// S3-compatible bucket lifecycle configuration.
  /// </summary>
  public interface IS3CompatibleLifecycleConfiguration : IS3LifeCycleConfigurator
  {
  }
}
