/*
 * Plugs S3-compatible auth and browsing types into the generic S3 item browser under the
 * S3-compatible replicator name, and makes it build S3-compatible validation parameters whenever
 * it needs them.
 */
using Common.Interfaces;
using Common.Models.S3Compatible;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleReplicatorItemBrowser : S3ReplicationItemBrowser<S3CompatibleAuthModel, S3BrowsingParametersModel>
  {
    public S3CompatibleReplicatorItemBrowser(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "S3CompatibleCloudReplicator") { }
    protected override ValidationParamsBase CreateValidationParams() => new S3CompatibleValidationParameters();
  }
}
