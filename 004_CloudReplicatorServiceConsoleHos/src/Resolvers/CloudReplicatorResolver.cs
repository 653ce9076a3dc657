using ActiveScaleCloudReplicatorLogic.Interfaces;
using AWSCloudReplicatorLogic.Interfaces;
using AzureReplicatorLogic.Interfaces;
using BackBlazeReplicatorLogic.Interfaces;
using CloudianReplicatorLogic.Interfaces;
using CloudInteractionManager.ActiveScale.Interfaces;
using CloudInteractionManager.AWS.Interfaces;
using CloudInteractionManager.AzureInteraction.Interfaces;
using CloudInteractionManager.BackBlaze.Interfaces;
using CloudInteractionManager.Cloudian.Interfaces;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.SimpleFileTransfer.Interfaces;
using CloudInteractionManager.Wasabi.Interfaces;
using CloudReplicatorServiceConsoleHost.DependencyInjectionExtension;
using Common.Interfaces;
using DataAccessLayer.Interfaces;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3CompatibleCloudReplicatorLogic.Interfaces;
using WasabiCloudReplicatorLogic.Interfaces;

namespace CloudReplicatorServiceConsoleHost.Resolvers
{
    /// <summary>
    /// Cloud replicator resolver.
    /// </summary>
    public class CloudReplicatorResolver : ICloudReplicatorResolver
    {
        /// <summary>
        /// Factory to get cloud replicator by name.
        /// </summary>
        private readonly IServiceByNameFactory<ICloudReplicator> replicatorsFactory;

        /// <summary>
        /// Factory to get replication items browserby name.
        /// </summary>
        private readonly IServiceByNameFactory<IReplicationItemsBrowser> browserFactory;

        /// <summary>
        /// Factory to get replication manager object by name.
        /// </summary>
        private readonly IServiceByNameFactory<IReplicationManager> managerFactory;

        /// <summary>
        /// Factory to get AWS specific lifeCycle configurator service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IAWSLifeCycleConfigurator> awsLifeCycleManagerFactory;

        /// <summary>
        /// Factory to get BackBla specific lifeCycle configurator service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IBackBlazeBucketConfiguration> backBlazeLifeCycleManagerFactory;

        /// <summary>
        /// Factory to get replication items downloader by name.
        /// </summary>
        private readonly IServiceByNameFactory<IReplicationItemsDownloader> replicationItemsDownloaderFactory;

        /// <summary>
        /// Factory to get Cloud snapshot remover by name.
        /// </summary>
        private readonly IServiceByNameFactory<ICloudSnapshotRemover> cloudSnapshotRemoverFactory;

        /// <summary>
        /// Factory to get replication items uploader by name.
        /// </summary>
        private readonly IServiceByNameFactory<IReplicationItemsUploader> replicationItemsUploaderFactory;

        /// <summary>
        /// Factory to get unit of work services by name.
        /// </summary>
        private readonly IServiceByNameFactory<IReplicationUnitOfWork> replicationUnitOfWorkFactory;

        /// <summary>
        /// Factory to get Azure access tier unit of work by name.
        /// </summary>
        private readonly IServiceByNameFactory<IAzureAccessTierUnitOfWork> azureAccessTierUnitOfWorkFactory;

        /// <summary>
        /// Factory to get download job unit of work service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IDownloadJobUnitOfWork> downloadJobUnitOfWorkFactory;

        /// <summary>
        /// Factory to get upload job unit of work service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IUploadJobUnitOfWork> uploadJobUnitOfWorkFactory;

        /// <summary>
        /// Factory to get validation manager service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IValidationManager> validationManagerFactory;

        /// <summary>
        /// Factory to get AWS cloud interaction service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IAmazonS3Operations> amazonS3OperationsFactory;

        /// <summary>
        /// Factory to get Azure cloud interaction service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IAzureStorageOperations> azureOperationsFactory;

        /// <summary>
        /// Factory to get AWS validation manager service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IAWSValidationManager> awsValidationManagerFactory;

        /// <summary>
        /// Factory to get Wasabi validation manager service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IWasabiValidationManager> wasabiValidationManagerFactory;

        /// <summary>
        /// Factory to get Cloudian validation manager service by name.
        /// </summary>
        private readonly IServiceByNameFactory<ICloudianValidationManager> cloudianValidationManagerFactory;

        /// <summary>
        /// Factory to get ActiveScale validation manager service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IActiveScaleValidationManager> activeScaleValidationManagerFactory;

        /// <summary>
        /// Factory to get S3Compatible validation manager service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IS3CompatibleValidationManager> s3CompatibleValidationManagerFactory;

        /// <summary>
        /// Factory to get simple file transfer cloud operations service by name.
        /// </summary>
        private readonly IServiceByNameFactory<ISimpleFileTransferOperations> simpleFileTransferOperationsFactory;

        /// <summary>
        /// Factory to get BackBlaze cloud operations service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IBackBlazeOperations> backBlazeOperationsFactory;

        /// <summary>
        /// Factory to get Wasabi cloud operations service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IWasabiS3Operations> wasabiOperationsFactory;

        /// <summary>
        /// Factory to get Cloudian cloud operations service by name.
        /// </summary>
        private readonly IServiceByNameFactory<ICloudianS3Operations> cloudianOperationsFactory;

        /// <summary>
        /// Factory to get ActiveScale cloud operations service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IActiveScaleS3Operations> activeScaleOperationsFactory;

        /// <summary>
        /// Factory to get S3Compatible cloud operations service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IS3CompatibleOperations> s3CompatibleOperationsFactory;

        /// <summary>
        /// Factory to get Uploader low level service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IUploaderLowLevel> uploaderLowLevelFactory;

        /// <summary>
        /// Factory to get Downloader low level service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IDownloaderLowLevel> downloaderLowLevelFactory;

        /// <summary>
        /// Factory to get Browser low level service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IBrowserLowLevel> browserLowLevelFactory;

        /// <summary>
        /// Factory to get Azure specific validation manager service by name.
        /// </summary>
        private readonly IServiceByNameFactory<IAzureValidationManager> azureValidationManagerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudReplicatorResolver"/> class.
        /// </summary>
        /// <param name="replicatorsFactory">Replicators factory.</param>
        /// <param name="browserFactory">Browser factory.</param>
        /// <param name="managerFactory">Manager factory.</param>
        /// <param name="awsLifecyclemanagerFactory">AWS lifecycle manager factory.</param>
        /// <param name="replicationItemsDownloaderFactory">Replication items downloader factory.</param>
        /// <param name="cloudSnapshotRemoverFactory">Cloud Snapshot remover factory.</param>
        /// <param name="simpleFileTransferOperationsFactory">Simple file transfer (Minio) operations factory.</param>
        /// <param name="replicationItemsUploaderFactory">Replication items uploader factory.</param>
        /// <param name="replicationUnitOfWorkFactory">Replication unit of work factory.</param>
        /// <param name="azureAccessTierUnitOfWorkFactory">Azure access tier unit of work factory.</param>
        /// <param name="downloadJobUnitOfWorkFactory">Download job unit of work factory.</param>
        /// <param name="uploadJobUnitOfWorkFactory">Upload job unit of work factory.</param>
        /// <param name="awsValidationManagerFactory">AWS validation manager factory.</param>
        /// <param name="wasabiValidationManagerFactory">Wasabi validation manager factory.</param>
        /// <param name="cloudianValidationManagerFactory">Cloudian validation manager factory.</param>
        /// <param name="activeScaleValidationManagerFactory">ActiveScale validation manager factory.</param>
        /// <param name="s3CompatibleValidationManagerFactory">S3Compatible validation manager factory.</param>
        /// <param name="validationManagerFactory">Validation manager factory.</param>
        /// <param name="amazonS3OperationsFactory">Amazon s3 operations factory.</param>
        /// <param name="uploaderLowLevelFactory">Uploader low level factory.</param>
        /// <param name="downloaderLowLevelFactory">Downloader low level factory.</param>
        /// <param name="browserLowLevelFactory">Browser low level factory.</param>
        /// <param name="backBlazeOperationsFactory">BackBlaze multipart operations factory.</param>
        /// <param name="backBlazeBucketConfFactory">BackBlaze bucket configuration factory.</param>
        /// <param name="azureOperationsFactory">Azure cloud operations factory.</param>
        /// <param name="azureValidationmanagerFactory">Azure validation manager factory.</param>
        /// <param name="wasabiS3OperationsFactory">Wasabi s3 operations factory.</param>
        /// <param name="cloudianS3OperationsFactory">Cloudian s3 operations factory.</param>
        /// <param name="activeScaleS3OperationsFactory">ActiveScale s3 operations factory.</param>
        /// <param name="s3CompatibleOperationsFactory">S3Compatible s3 operations factory.</param>
        public CloudReplicatorResolver(
            IServiceByNameFactory<ICloudReplicator> replicatorsFactory,
            IServiceByNameFactory<IReplicationItemsBrowser> browserFactory,
            IServiceByNameFactory<IReplicationManager> managerFactory,
            IServiceByNameFactory<IAWSLifeCycleConfigurator> awsLifecyclemanagerFactory,
            IServiceByNameFactory<IReplicationItemsDownloader> replicationItemsDownloaderFactory,
            IServiceByNameFactory<ICloudSnapshotRemover> cloudSnapshotRemoverFactory,
            IServiceByNameFactory<ISimpleFileTransferOperations> simpleFileTransferOperationsFactory,
            IServiceByNameFactory<IReplicationItemsUploader> replicationItemsUploaderFactory,
            IServiceByNameFactory<IReplicationUnitOfWork> replicationUnitOfWorkFactory,
            IServiceByNameFactory<IAzureAccessTierUnitOfWork> azureAccessTierUnitOfWorkFactory,
            IServiceByNameFactory<IDownloadJobUnitOfWork> downloadJobUnitOfWorkFactory,
            IServiceByNameFactory<IUploadJobUnitOfWork> uploadJobUnitOfWorkFactory,
            IServiceByNameFactory<IAWSValidationManager> awsValidationManagerFactory,
            IServiceByNameFactory<IWasabiValidationManager> wasabiValidationManagerFactory,
            IServiceByNameFactory<ICloudianValidationManager> cloudianValidationManagerFactory,
            IServiceByNameFactory<IActiveScaleValidationManager> activeScaleValidationManagerFactory,
            IServiceByNameFactory<IS3CompatibleValidationManager> s3CompatibleValidationManagerFactory,
            IServiceByNameFactory<IValidationManager> validationManagerFactory,
            IServiceByNameFactory<IAmazonS3Operations> amazonS3OperationsFactory,
            IServiceByNameFactory<IUploaderLowLevel> uploaderLowLevelFactory,
            IServiceByNameFactory<IDownloaderLowLevel> downloaderLowLevelFactory,
            IServiceByNameFactory<IBrowserLowLevel> browserLowLevelFactory,
            IServiceByNameFactory<IBackBlazeOperations> backBlazeOperationsFactory,
            IServiceByNameFactory<IBackBlazeBucketConfiguration> backBlazeBucketConfFactory,
            IServiceByNameFactory<IAzureStorageOperations> azureOperationsFactory,
            IServiceByNameFactory<IAzureValidationManager> azureValidationmanagerFactory,
            IServiceByNameFactory<IWasabiS3Operations> wasabiS3OperationsFactory,
            IServiceByNameFactory<ICloudianS3Operations> cloudianS3OperationsFactory,
            IServiceByNameFactory<IActiveScaleS3Operations> activeScaleS3OperationsFactory,
            IServiceByNameFactory<IS3CompatibleOperations> s3CompatibleOperationsFactory)
        {
            // Each factory is only stored here; nothing is resolved until GetServiceByName is
            // called, so a missing registration shows up at lookup time rather than at
            // construction.
            this.replicatorsFactory = replicatorsFactory;
            this.browserFactory = browserFactory;
            this.managerFactory = managerFactory;
            this.awsLifeCycleManagerFactory = awsLifecyclemanagerFactory;
            this.replicationItemsDownloaderFactory = replicationItemsDownloaderFactory;
            this.cloudSnapshotRemoverFactory = cloudSnapshotRemoverFactory;
            this.replicationItemsUploaderFactory = replicationItemsUploaderFactory;
            this.replicationUnitOfWorkFactory = replicationUnitOfWorkFactory;
            this.azureAccessTierUnitOfWorkFactory = azureAccessTierUnitOfWorkFactory;
            this.downloadJobUnitOfWorkFactory = downloadJobUnitOfWorkFactory;
            this.uploadJobUnitOfWorkFactory = uploadJobUnitOfWorkFactory;
            this.validationManagerFactory = validationManagerFactory;
            this.amazonS3OperationsFactory = amazonS3OperationsFactory;
            this.awsValidationManagerFactory = awsValidationManagerFactory;
            this.wasabiValidationManagerFactory = wasabiValidationManagerFactory;
            this.simpleFileTransferOperationsFactory = simpleFileTransferOperationsFactory;
            this.uploaderLowLevelFactory = uploaderLowLevelFactory;
            this.downloaderLowLevelFactory = downloaderLowLevelFactory;
            this.browserLowLevelFactory = browserLowLevelFactory;
            this.backBlazeOperationsFactory = backBlazeOperationsFactory;
            // The BackBlaze bucket configuration factory is kept in the field named for the
            // BackBlaze lifecycle manager and is probed near the end of the lookup chain.
            this.backBlazeLifeCycleManagerFactory = backBlazeBucketConfFactory;
            this.azureOperationsFactory = azureOperationsFactory;
            this.azureValidationManagerFactory = azureValidationmanagerFactory;
            this.wasabiOperationsFactory = wasabiS3OperationsFactory;
            this.cloudianOperationsFactory = cloudianS3OperationsFactory;
            this.cloudianValidationManagerFactory = cloudianValidationManagerFactory;
            this.activeScaleOperationsFactory = activeScaleS3OperationsFactory;
            this.activeScaleValidationManagerFactory = activeScaleValidationManagerFactory;
            this.s3CompatibleOperationsFactory = s3CompatibleOperationsFactory;
            this.s3CompatibleValidationManagerFactory = s3CompatibleValidationManagerFactory;
        }

        /// <summary>
        /// Gets the service by its name.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <typeparam name="TService">The 1st type parameter.</typeparam>
        /// <returns>
        /// Service by name.
        /// </returns>
        public TService GetServiceByName<TService>(string serviceName)
        {
            // The lookup key is the simple type name of TService followed by the requested name,
            // so asking for ICloudReplicator with "AWS" looks up "ICloudReplicatorAWS".
            // Registrations must use the same concatenation or no factory will match.
            var getServiceName = typeof(TService).Name + serviceName;

            // Factories are probed one after another and the first one that knows the key wins. If
            // two factories ever register the same key, the one checked earlier here is returned,
            // so the order of these checks matters.
            if (this.replicatorsFactory.CheckIfNameExists(getServiceName))
            {
                // The cast assumes the factory that owns the key produces an instance of TService.
                // Because the key starts with the type name this normally holds, but a key
                // registered under the wrong factory would throw an InvalidCastException here.
                return (TService)this.replicatorsFactory.GetServiceByName(getServiceName);
            }

            if (this.browserFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.browserFactory.GetServiceByName(getServiceName);
            }

            if (this.managerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.managerFactory.GetServiceByName(getServiceName);
            }

            // Only the AWS lifecycle configurator is checked this early; the BackBlaze bucket
            // configuration factory is checked near the end of the chain.
            if (this.awsLifeCycleManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.awsLifeCycleManagerFactory.GetServiceByName(getServiceName);
            }

            if (this.replicationItemsDownloaderFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.replicationItemsDownloaderFactory.GetServiceByName(getServiceName);
            }

            if (this.cloudSnapshotRemoverFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.cloudSnapshotRemoverFactory.GetServiceByName(getServiceName);
            }

            if (this.replicationItemsUploaderFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.replicationItemsUploaderFactory.GetServiceByName(getServiceName);
            }

            if (this.replicationUnitOfWorkFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.replicationUnitOfWorkFactory.GetServiceByName(getServiceName);
            }

            if (this.azureAccessTierUnitOfWorkFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.azureAccessTierUnitOfWorkFactory.GetServiceByName(getServiceName);
            }

            if (this.downloadJobUnitOfWorkFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.downloadJobUnitOfWorkFactory.GetServiceByName(getServiceName);
            }

            if (this.uploadJobUnitOfWorkFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.uploadJobUnitOfWorkFactory.GetServiceByName(getServiceName);
            }

            if (this.validationManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.validationManagerFactory.GetServiceByName(getServiceName);
            }

            // Provider-specific cloud operation factories are checked after all shared replication
            // services, so a shared service always takes precedence for the same key.
            if (this.amazonS3OperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.amazonS3OperationsFactory.GetServiceByName(getServiceName);
            }

            if (this.azureOperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.azureOperationsFactory.GetServiceByName(getServiceName);
            }

            if (this.wasabiOperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.wasabiOperationsFactory.GetServiceByName(getServiceName);
            }

            if (this.cloudianOperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.cloudianOperationsFactory.GetServiceByName(getServiceName);
            }

            if (this.activeScaleOperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.activeScaleOperationsFactory.GetServiceByName(getServiceName);
            }

            if (this.s3CompatibleOperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.s3CompatibleOperationsFactory.GetServiceByName(getServiceName);
            }

            // Provider-specific validation managers come after the generic validation manager
            // factory above, which is checked first for any matching key.
            if (this.awsValidationManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.awsValidationManagerFactory.GetServiceByName(getServiceName);
            }

            if (this.wasabiValidationManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.wasabiValidationManagerFactory.GetServiceByName(getServiceName);
            }

            if (this.cloudianValidationManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.cloudianValidationManagerFactory.GetServiceByName(getServiceName);
            }

            if (this.activeScaleValidationManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.activeScaleValidationManagerFactory.GetServiceByName(getServiceName);
            }

            if (this.s3CompatibleValidationManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.s3CompatibleValidationManagerFactory.GetServiceByName(getServiceName);
            }

            // The simple file transfer and low-level uploader, downloader and browser factories
            // are only reached when none of the replication or provider factories above know the
            // key.
            if (this.simpleFileTransferOperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.simpleFileTransferOperationsFactory.GetServiceByName(getServiceName);
            }

            if (this.uploaderLowLevelFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.uploaderLowLevelFactory.GetServiceByName(getServiceName);
            }

            if (this.downloaderLowLevelFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.downloaderLowLevelFactory.GetServiceByName(getServiceName);
            }

            if (this.browserLowLevelFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.browserLowLevelFactory.GetServiceByName(getServiceName);
            }

            if (this.backBlazeOperationsFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.backBlazeOperationsFactory.GetServiceByName(getServiceName);
            }

            if (this.backBlazeLifeCycleManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.backBlazeLifeCycleManagerFactory.GetServiceByName(getServiceName);
            }

            // The Azure validation manager is the last factory probed, so any key it shares with
            // an earlier factory is never served from here.
            if (this.azureValidationManagerFactory.CheckIfNameExists(getServiceName))
            {
                return (TService)this.azureValidationManagerFactory.GetServiceByName(getServiceName);
            }

            // When no factory knows the key, the result is default(TService), which is null for
            // the interface types used here. Callers must check for null rather than expect an
            // exception for an unknown name.
            return default(TService);
        }
    }
}
