/*
 * Resolves a service of a requested type from a string name.
 */
namespace ReplicatorCommon.Interfaces
{
    public interface ICloudReplicatorResolver
    {
        TService GetServiceByName<TService>(string serviceName);
    }
}
