namespace AzureReplicatorLogic
{
    using ReplicatorCommon;
    using ReplicatorCommon.Interfaces;

    /// <summary>
    /// Azure replicator class.
    /// </summary>
    public class AzureReplicator : ICloudReplicator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureReplicator"/> class.
        /// </summary>
        /// <param name="resolver">Service resolver.</param>
        public AzureReplicator(ICloudReplicatorResolver resolver)
        {
            // All three services are looked up under the name "AzureReplicator", so the resolver
            // must have each one registered under that name, or this constructor gets whatever the
            // resolver returns for a missing name.
            ItemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>(nameof(AzureReplicator));
            ReplicationManager = resolver.GetServiceByName<IReplicationManager>(nameof(AzureReplicator));
            ValidationManager = resolver.GetServiceByName<IValidationManager>(nameof(AzureReplicator));
        }

        /// <summary>
        /// Items browsing implementation.
        /// </summary>
        public IReplicationItemsBrowser ItemsBrowser { get; set; }

        /// <summary>
        /// Data manipulation  implementation.
        /// </summary>
        public IReplicationManager ReplicationManager { get; set; }

        /// <summary>
        /// Parameters validation service.
        /// </summary>
        public IValidationManager ValidationManager { get; set; }
    }
}
