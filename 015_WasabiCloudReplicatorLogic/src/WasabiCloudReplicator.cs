/*
 * Groups the Wasabi items browser, replication manager and validation manager behind
 * ICloudReplicator, fetching each one from the resolver under the name WasabiCloudReplicator when
 * constructed.
 */
using ReplicatorCommon.Interfaces;

namespace WasabiCloudReplicatorLogic
{
    public class WasabiCloudReplicator : ReplicatorCommon.ICloudReplicator
    {
        public WasabiCloudReplicator(ICloudReplicatorResolver resolver)
        {
            // The three properties are settable, so a caller can replace any of these resolved
            // services after construction.
            ItemsBrowser = resolver.GetServiceByName<ReplicatorCommon.IReplicationItemsBrowser>("WasabiCloudReplicator");
            ReplicationManager = resolver.GetServiceByName<ReplicatorCommon.IReplicationManager>("WasabiCloudReplicator");
            ValidationManager = resolver.GetServiceByName<IValidationManager>("WasabiCloudReplicator");
        }

        public ReplicatorCommon.IReplicationItemsBrowser ItemsBrowser { get; set; }
        public ReplicatorCommon.IReplicationManager ReplicationManager { get; set; }
        public ReplicatorCommon.Interfaces.IValidationManager ValidationManager { get; set; }
    }
}
