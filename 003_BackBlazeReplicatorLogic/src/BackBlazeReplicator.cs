/*
 * Groups the BackBlaze items browser, replication manager and validation manager. Each is resolved
 * once at construction by the name "BackBlazeReplicator", the same string BackBlazeManager returns
 * as its replicator name.
 */
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;

namespace BackBlazeReplicatorLogic
{
    /// <summary>
    /// BackBlaze B2 replicator: the browser, manager and validation manager registered under
    /// "BackBlazeReplicator".
    /// </summary>
    public class BackBlazeReplicator : ICloudReplicator
    {
        public BackBlazeReplicator(ICloudReplicatorResolver resolver)
        {
            ItemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>(nameof(BackBlazeReplicator));
            ReplicationManager = resolver.GetServiceByName<IReplicationManager>(nameof(BackBlazeReplicator));
            ValidationManager = resolver.GetServiceByName<IValidationManager>(nameof(BackBlazeReplicator));
        }

        /// <summary>
        /// The setters allow each resolved service to be replaced after construction.
        /// </summary>
        public IReplicationItemsBrowser ItemsBrowser { get; set; }

        public IReplicationManager ReplicationManager { get; set; }

        public IValidationManager ValidationManager { get; set; }
    }
}
