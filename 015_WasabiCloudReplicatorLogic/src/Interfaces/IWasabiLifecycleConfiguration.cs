using S3GenericCloudReplicatorLogic.Interfaces;

namespace WasabiCloudReplicatorLogic.Interfaces
{
    /// <summary>
    /// Lifecycle configuration of the Wasabi replicator.
    /// </summary>
    public interface IWasabiLifecycleConfiguration : IS3LifeCycleConfigurator
    {
    }
}
