/*
 * Specializes the generic S3 lifecycle configurator for S3-compatible storage. It takes the
 * S3-compatible operations and validation manager from the resolver, and it turns bucket
 * configuration into a no-op.
 */
using System.Threading.Tasks;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common.Interfaces;
using Common.Models.S3Compatible;
using ReplicatorCommon.Interfaces;
using S3CompatibleCloudReplicatorLogic.Interfaces;
using S3GenericCloudReplicatorLogic;
using S3GenericCloudReplicatorLogic.Interfaces;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleLifecycleConfigurator : S3LifeCycleConfigurator, IS3CompatibleLifecycleConfiguration, IS3LifeCycleConfigurator
  {
    public S3CompatibleLifecycleConfigurator(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger)
    {
      log = logger;
      // The resolver key comes from the GetReplicatorName override below, which returns a constant
      // and reads no instance state.
      s3Operations = resolver.GetServiceByName<IS3CompatibleOperations>(GetReplicatorName());
      validationManager = resolver.GetServiceByName<IS3CompatibleValidationManager>(GetReplicatorName());
    }

    /// <summary>
    /// Place holder - no need for S3 compatible implementation
    /// </summary>
    public override Task ConfigureBucket(S3AuthModelBase authModel, object additionalRetentionInformation, int cleanUpIncompleteUploadsRetention)
    {
      // Returns an already completed task, so awaiting callers continue at once and this method
      // leaves the bucket's rules and retention unchanged.
      return Task.CompletedTask;
    }

    protected override string GetReplicatorName()
    {
      return "S3CompatibleCloudReplicator";
    }
  }
}
