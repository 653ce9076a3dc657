/*
 * Bundles the three S3-compatible services the rest of the program needs, the item browser, the
 * replication manager and the validation manager, behind ICloudReplicator.
 */
using CloudInteractionManager.S3Compatible;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3CompatibleCloudReplicatorLogic.Interfaces;
using S3CompatibleCloudReplicatorLogic.Managers;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleCloudReplicator : ICloudReplicator
  {
    public S3CompatibleCloudReplicator(ICloudReplicatorResolver resolver)
    {
      // All three are fetched from the resolver under one name, so each must be registered as
      // S3CompatibleCloudReplicator before this constructor runs.
      ItemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>("S3CompatibleCloudReplicator");
      ReplicationManager = resolver.GetServiceByName<IReplicationManager>("S3CompatibleCloudReplicator");
      ValidationManager = resolver.GetServiceByName<IValidationManager>("S3CompatibleCloudReplicator");
    }

    public IReplicationItemsBrowser ItemsBrowser { get; set; }
    public IReplicationManager ReplicationManager { get; set; }
    public IValidationManager ValidationManager { get; set; }
  }
}
