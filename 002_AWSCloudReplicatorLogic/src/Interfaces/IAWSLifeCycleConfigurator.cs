using S3GenericCloudReplicatorLogic.Interfaces;

namespace AWSCloudReplicatorLogic.Interfaces
{
    /// <summary>
    /// Lifecycle configurator of the AWS replicator: the retention passed to ConfigureBucket is the
    /// number of days before objects move from S3 to Glacier.
    /// </summary>
    public interface IAWSLifeCycleConfigurator : IS3LifeCycleConfigurator
    {
    }
}
