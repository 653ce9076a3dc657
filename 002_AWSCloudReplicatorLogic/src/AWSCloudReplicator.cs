/*
 * Holds the three services the AWS replicator exposes: an items browser, a replication manager and
 * a validation manager. Each one is looked up from the resolver under the name
 * "AWSCloudReplicator" when the object is built.
 */
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;

namespace AWSCloudReplicatorLogic
{
    public class AWSCloudReplicator : ICloudReplicator
    {
        public AWSCloudReplicator(ICloudReplicatorResolver resolver)
        {
            // All three lookups use the same key, so the resolver must have each interface
            // registered under exactly that name.
            this.ItemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>("AWSCloudReplicator");
            this.ReplicationManager = resolver.GetServiceByName<IReplicationManager>("AWSCloudReplicator");
            this.ValidationManager = resolver.GetServiceByName<IValidationManager>("AWSCloudReplicator");
        }

        public IReplicationItemsBrowser ItemsBrowser { get; set; }

        public IReplicationManager ReplicationManager { get; set; }

        public IValidationManager ValidationManager { get; set; }
    }
}
