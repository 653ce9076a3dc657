using S3GenericCloudReplicatorLogic.Interfaces;

namespace ActiveScaleCloudReplicatorLogic.Interfaces
{
    /// <summary>
    /// ActiveScale bucket lifecycle configuration.
    /// </summary>
    public interface IActiveScaleLifeCycleConfiguration : IS3LifeCycleConfigurator
    {
    }
}
