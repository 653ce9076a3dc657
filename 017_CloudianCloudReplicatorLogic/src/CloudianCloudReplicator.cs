using ReplicatorCommon;
using ReplicatorCommon.Interfaces;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Facade that bundles the items browser, replication manager and validation manager, each
    /// resolved by the name "CloudianCloudReplicator".
    /// </summary>
    public class CloudianCloudReplicator : ICloudReplicator
    {
        public CloudianCloudReplicator(ICloudReplicatorResolver resolver)
        {
            ItemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>("CloudianCloudReplicator");
            ReplicationManager = resolver.GetServiceByName<IReplicationManager>("CloudianCloudReplicator");
            ValidationManager = resolver.GetServiceByName<IValidationManager>("CloudianCloudReplicator");
        }

        public IReplicationItemsBrowser ItemsBrowser { get; set; }
        public IReplicationManager ReplicationManager { get; set; }
        public IValidationManager ValidationManager { get; set; }
    }
}
