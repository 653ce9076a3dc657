/*
 * Bundles the items browser, replication manager and validation manager that make up a cloud
 * replicator, as settable properties.
 */
using ReplicatorCommon.Interfaces;

namespace ReplicatorCommon
{
    public interface ICloudReplicator
    {
        IReplicationItemsBrowser ItemsBrowser { get; set; }
        IReplicationManager ReplicationManager { get; set; }
        IValidationManager ValidationManager { get; set; }
    }
}
