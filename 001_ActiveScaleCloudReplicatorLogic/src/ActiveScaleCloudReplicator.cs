/*
 * Bundles the ActiveScale replicator's three services: item browsing, replication and validation.
 * The constructor resolves each one from the resolver under the same registration name. The
 * properties stay settable, so a caller can swap any service after construction.
 */
using ReplicatorCommon;

namespace ActiveScaleCloudReplicatorLogic
{
    public class ActiveScaleCloudReplicator : ICloudReplicator
    {
        public ActiveScaleCloudReplicator(ReplicatorCommon.Interfaces.ICloudReplicatorResolver resolver)
        {
            ItemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>("ActiveScaleCloudReplicator");
            ReplicationManager = resolver.GetServiceByName<IReplicationManager>("ActiveScaleCloudReplicator");
            ValidationManager = resolver.GetServiceByName<ReplicatorCommon.Interfaces.IValidationManager>("ActiveScaleCloudReplicator");
        }

        public IReplicationItemsBrowser ItemsBrowser { get; set; }
        public IReplicationManager ReplicationManager { get; set; }
        public ReplicatorCommon.Interfaces.IValidationManager ValidationManager { get; set; }
    }
}
