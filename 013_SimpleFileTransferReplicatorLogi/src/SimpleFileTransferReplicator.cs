/*
 * Groups the three services behind the simple file transfer replicator: item browsing, replication
 * and validation. The constructor looks each one up once, all under the fixed name
 * "SimpleFileTransferReplicator", and keeps them in settable properties, so the resolver must
 * already hold those registrations.
 */
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferReplicator : ICloudReplicator
    {
        public SimpleFileTransferReplicator(ICloudReplicatorResolver resolver) 
        {
            ItemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>("SimpleFileTransferReplicator");
            ReplicationManager = resolver.GetServiceByName<IReplicationManager>("SimpleFileTransferReplicator");
            ValidationManager = resolver.GetServiceByName<IValidationManager>("SimpleFileTransferReplicator");
        }
        public IReplicationItemsBrowser ItemsBrowser { get; set; }
        public IReplicationManager ReplicationManager { get; set; }
        public IValidationManager ValidationManager { get; set; }
    }
}
