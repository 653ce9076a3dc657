/*
 * Removes snapshots from S3-compatible storage through the generic S3 snapshot remover, setting
 * its log and the S3-compatible operations resolved under the same name that GetReplicatorName
 * returns.
 */
using CloudInteractionManager.S3Compatible.Interfaces;
using Common.Interfaces;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleSnapshotRemover : S3CloudSnapshotRemover
  {
    public S3CompatibleSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
    {
      log = logger;
      s3Operations = resolver.GetServiceByName<IS3CompatibleOperations>("S3CompatibleCloudReplicator");
    }

    protected override string GetReplicatorName()
    {
      return "S3CompatibleCloudReplicator";
    }
  }
}
