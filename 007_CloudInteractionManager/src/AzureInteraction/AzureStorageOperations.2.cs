/*
 * Validates Azure storage credentials, checks, lists, deletes and changes the access tier of block
 * blobs, and runs multi-file uploads and downloads against one container. Upload and Download
 * build one part-request processor per file, subscribe to its Progress event and queue its
 * ProcessAsync on a TaskExecutionManager sized by the clamped parallel-files settings; progress
 * reaches callers through OnUploadProgressChanged and OnDownloadProgressChanged. Listing, size
 * lookups and restore checks run in retry loops that pass each failure to
 * HandleExceptionWithRetryCount, which rethrows, gives up after maxRetryCount attempts, or sleeps
 * before the next try. The constructor also writes the static AzureStorageHelper.Configuration, so
 * every instance shares whichever configuration was set last.
 */
namespace CloudInteractionManager.AzureInteraction
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Common.Helpers;
    using Common.Interfaces;
    using Common.Models;
    using Common.Models.Azure;
    using Common.EventArgs;
    using CloudInteractionManager.Exceptions;
    using Microsoft.Extensions.Configuration;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using CloudInteractionManager.AzureInteraction.Exceptions;
    using CloudInteractionManager.Managers;
    using CloudInteractionManager.AzureInteraction.Interfaces;

    /// <summary>
    /// Implements the low-level download, upload and browse interfaces over Azure block blobs.
    /// Dispose has an empty body, so disposing releases nothing.
    /// </summary>
    public class AzureStorageOperations : IAzureStorageOperations, IDownloaderLowLevel, IUploaderLowLevel, IBrowserLowLevel, IDisposable
    {
        /// <summary>
        /// Used for every info, warning and error line, and passed to each part-request processor.
        /// </summary>
        private ILog logger;
        /// <summary>
        /// Passed unchanged to each upload and download part-request processor.
        /// </summary>
        private IConfiguration configuration;
        /// <summary>
        /// Part size in bytes, converted from megabytes in the constructor; also the fallback for
        /// downloads whose parameters give a part size of zero.
        /// </summary>
        private long partSize;
        /// <summary>
        /// Upper bound used by HandleExceptionWithRetryCount; on the failure whose count reaches
        /// this value it throws instead of retrying.
        /// </summary>
        private int maxRetryCount;
        /// <summary>
        /// Passed to each upload processor as its connection limit for a single file.
        /// </summary>
        private int maxUploadSimultaneousNetConnections;
        /// <summary>
        /// Passed to each download processor as its connection limit for a single file.
        /// </summary>
        private int maxDownloadSimultaneousNetConnections;
        /// <summary>
        /// Seconds HandleExceptionWithRetryCount sleeps between attempts; also handed to the
        /// part-request processors.
        /// </summary>
        private int throttlingRetryTimeoutSec;
        /// <summary>
        /// Clamped to the range 1 to 100 by SetParrallelFilesCountProcessing; sets how many files
        /// the upload TaskExecutionManager is given.
        /// </summary>
        private int parallelFilesUpload;
        /// <summary>
        /// Clamped to the range 1 to 100 like the upload value; sets how many files the download
        /// TaskExecutionManager is given.
        /// </summary>
        private int parallelFilesDownload;

        /// <summary>
        /// Raised from DownloadProgressHandler each time a download processor reports progress.
        /// </summary>
        public event Action<ReplicationItemDownloadEventArgs> OnDownloadProgressChanged;

        /// <summary>
        /// Raised from MultipartUploadProgressHandler each time an upload processor reports
        /// progress.
        /// </summary>
        public event Action<ReplicationItemUploadEventArgs> OnUploadProgressChanged;

        /// <summary>
        /// Reads all numeric settings from configuration; int.Parse throws if a key is missing or
        /// not an integer, so construction fails before any field is set. AzurePartSizeMb is in
        /// megabytes and converted to bytes by the chained constructor.
        /// </summary>
        public AzureStorageOperations(ILog log, IConfiguration configuration)
            : this(log,
                 configuration,
                 int.Parse(configuration["RetryCountMaxValue"]),
                 int.Parse(configuration["MaxAzureUploadSimultaneousNetConnections"]),
                 int.Parse(configuration["MaxAzureDownloadSimultaneousNetConnections"]),
                 int.Parse(configuration["AzurePartSizeMb"]),
                 int.Parse(configuration["ThrottlingRetryTimeoutSec"]),
                 int.Parse(configuration["AzureParallelFilesUpload"]),
                 int.Parse(configuration["AzureParallelFilesDownload"]))
        {
            this.logger = log;
            this.configuration = configuration;
        }

        /// <summary>
        /// Takes the part size in megabytes and the parallel-file counts unclamped; both are
        /// normalised here before any operation can use them.
        /// </summary>
        public AzureStorageOperations(ILog logger, IConfiguration configuration,
                                        int maxRetryCount,
                                        int maxUploadSimultaneousNetConnections,
                                        int maxDownloadSimultaneousNetConnections,
                                        long partSize,
                                        int throttlingRetryTimeoutSec,
                                        int parallelFIlesUpload,
                                        int parallelFIlesDownload)
        {
            this.logger = logger;
            this.configuration = configuration;
            // The helper reads the optional blob endpoint setting from this configuration.
            AzureStorageHelper.Configuration = configuration;
            // Megabytes to bytes: a value of 4 gives 4 * 1024 * 1024 = 4194304 bytes per part.
            this.partSize = partSize * 1024 * 1024;
            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            // Out-of-range parallel counts are corrected here rather than rejected, so 0 becomes 1
            // and 250 becomes 100.
            this.SetParrallelFilesCountProcessing(parallelFIlesUpload, parallelFIlesDownload);
        }

        /// <summary>
        /// Checks credentials in two stages: the connection string built from them must parse, then
        /// a real request for the blob service properties must succeed. Only StorageException and
        /// WebException from the second stage turn into false; any other exception type propagates
        /// to the caller.
        /// </summary>
        public async Task<bool> ValidateConnection(string accountName, string accountKey, string loginRegion)
        {
            var isConnectionvalid = true;
            CloudStorageAccount cloudStorageAcc = null;

            try
            {
                // A malformed account name, key or region fails here without any network call, and
                // the method returns false at once.
                cloudStorageAcc =
                    CloudStorageAccount.Parse(AzureStorageHelper.ConvertCredentialsToConnectionString(accountName,
                                                                                                accountKey,
                                                                                                loginRegion));
            }
            catch (Exception ex)
            {
                logger.LogError("Invalid connection string for Azure cloud account. Check credentials. Message: {0}", ex.Message);
                isConnectionvalid = false;
                return isConnectionvalid;
            }

            try
            {
                var blobClient = cloudStorageAcc.CreateCloudBlobClient();

                // The service-properties request is used only as a round trip that needs a valid
                // key; its result is discarded.
                await blobClient.GetServicePropertiesAsync();
            }
            catch (StorageException ex)
            {
                logger.LogError(PrintStorageException(ex));
                isConnectionvalid = false;
            }
            catch (WebException ex)
            {
                logger.LogError("Connection to Azure account '{0}' failed. Message: {1}", accountName, ex.Message);
                isConnectionvalid = false;
            }

            return isConnectionvalid;
        }

        /// <summary>
        /// Looks up one blob by exact name in the container from the auth model. Errors are logged
        /// with their message and then rethrown unchanged.
        /// </summary>
        public async Task<bool> CheckIfBlobExist(AzureAuthModel authModel, string blobName)
        {
            try
            {
                logger.LogInfo("CheckIfBlobExist method started");

                var blobClient = AzureStorageHelper.CreateBlobClient(authModel);

                var container = blobClient.GetContainerReference(authModel.ContainerName);

                var blob = container.GetBlockBlobReference(blobName);

                var result = await blob.ExistsAsync();

                logger.LogInfo($"{nameof(CheckIfBlobExist)} result: {result}");

                return result;

            }
            catch (Exception ex)
            {
                logger.LogError("CheckIfBlobExist error. Message: " + ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Deletes one blob by exact name if present. A missing blob is not an error:
        /// DeleteIfExistsAsync returns false and nothing is logged.
        /// </summary>
        public async Task DeleteBlob(AzureAuthModel authModel, string blobName)
        {
            try
            {
                logger.LogInfo("DeleteBlob method started");

                var blobClient = AzureStorageHelper.CreateBlobClient(authModel);

                var container = blobClient.GetContainerReference(authModel.ContainerName);

                var blob = container.GetBlockBlobReference(blobName);

                var result = await blob.DeleteIfExistsAsync();

                if (result)
                {
                    logger.LogInfo("DeleteBlob result: blob with name: '" + blobName + "' was deleted successfully");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists blobs with a freshly constructed BrowsingParametersModel, so the listing branch
        /// taken depends on that model's default Prefix, StartFromKey and
        /// MaxNumberOfKeysInResponse. Failures go through the retry loop before reaching the
        /// caller.
        /// </summary>
        public async Task<List<IListBlobItem>> ListAllBlobs(AzureAuthModel authModel, CancellationToken token)
        {
            try
            {
                var result = await GetCloudBlockBlobsWithRetryCountOnException(authModel, new BrowsingParametersModel(), token);

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same lookup as CheckIfBlobExist but without logging the error before it propagates.
        /// </summary>
        public async Task<bool> Exists(AzureAuthModel authModel, string blobName)
        {
            try
            {
                logger.LogInfo("Exists method started");

                var blobClient = AzureStorageHelper.CreateBlobClient(authModel);

                var container = blobClient.GetContainerReference(authModel.ContainerName);

                var blob = container.GetBlockBlobReference(blobName);

                var result = await blob.ExistsAsync();

                logger.LogInfo($"{nameof(Exists)}result: {result}");

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Resuming a download uses the same Download path as a fresh one; resume behaviour comes
        /// from the already downloaded part numbers inside each parameter object.
        /// </summary>
        public async Task ContinueDownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadparameters, CancellationToken token)
        {
            try
            {
                // Throws if the credentials are not Azure credentials, which makes the cast on the
                // next line safe.
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);

                await Download((AzureAuthModel)credentials, downloadparameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Entry point for a new download; the credentials must be Azure credentials or the helper
        /// throws before any network call.
        /// </summary>
        public async Task DownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadparameters, CancellationToken token)
        {
            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);

                await Download((AzureAuthModel)credentials, downloadparameters, token);
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Entry point for a new upload; any exception from Upload has already been logged by
        /// HandleException and is rethrown here.
        /// </summary>
        public async Task UploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadAdditionalParameters, CancellationToken token)
        {
            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);

                await Upload((AzureAuthModel)credentials, uploadAdditionalParameters, token);
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Resuming an upload goes through the same Upload path; the already uploaded parts come
        /// from each parameter object. Exceptions pass through HandleException, which logs and
        /// rethrows every non-null exception, so the caller still sees the failure.
        /// </summary>
        public async Task ContinueUploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadAdditionalParameters, CancellationToken token)
        {
            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);

                await Upload((AzureAuthModel)credentials, uploadAdditionalParameters, token);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// Finds one blob by name prefix: with a prefix and a limit of 1 the listing branch
        /// requests a single segment of at most one blob. The match is by prefix, so the first blob
        /// in listing order whose name starts with itemName is returned, or null when none does.
        /// </summary>
        public async Task<BaseCloudReplicationItemInfo> GetFileInCloudAsync(AuthModelBase credentials, string itemName, CancellationToken token)
        {
            var browsingParameters = new AzureBrowsingParametersModel()
            {
                Prefix = itemName,
                MaxNumberOfKeysInResponse = 1
            };

            var listOfItems = await GetListOfFilesInCloudAsync(credentials, browsingParameters, token);

            return listOfItems.FirstOrDefault();
        }

        /// <summary>
        /// Lists blobs under the retry loop and maps each block blob to an AzureItemInfo with name,
        /// container, size and URI; other listing item types are dropped.
        /// </summary>
        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudAsync(AuthModelBase credentials, BrowsingParametersModel browseParameters, CancellationToken token)
        {
            var azureReplicationItemsInfo = new List<AzureItemInfo>();

            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);

                var azureCredentials = credentials as AzureAuthModel;
                var blobs = await GetCloudBlockBlobsWithRetryCountOnException(azureCredentials, browseParameters, token);

                azureReplicationItemsInfo.AddRange(CreateAzureBlobBlockItemsFromBlobResultSegment(blobs));
            }
            catch (Exception)
            {
                throw;
            }

            return new List<BaseCloudReplicationItemInfo>(azureReplicationItemsInfo);
        }

        /// <summary>
        /// Resolves each path to its file name and looks that name up in the container, one request
        /// per path in order. The first name with no match throws AzureBlobNotExistException, so
        /// the result either covers every path or the call fails.
        /// </summary>
        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudWithGivenFilePathsAsync(AuthModelBase credentials, IEnumerable<string> filePaths, CancellationToken token)
        {
            PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);

            var azureCredentials = (AzureAuthModel)credentials;

            var azureReplicationItemsInfo = new List<AzureItemInfo>();

            foreach (var path in filePaths)
            {
                // Only the file name part is used as the blob name; any directory part of the
                // local path is ignored for the lookup.
                var fileName = FileHelper.GetFileName(path);

                var blobItemInfo = (AzureItemInfo)await GetFileInCloudAsync(credentials, fileName, token);

                if (blobItemInfo == null)
                {
                    throw new AzureBlobNotExistException("Blob with name '" + fileName + "' does not exist in container: " + azureCredentials.ContainerName);
                }

                azureReplicationItemsInfo.Add(blobItemInfo);
            }

            return new List<BaseCloudReplicationItemInfo>(azureReplicationItemsInfo);
        }


        /// <summary>
        /// Deletes the blobs named by the file-name part of each item, one at a time in list order.
        /// A failure stops the loop, leaving earlier blobs already deleted.
        /// </summary>
        public async Task DeleteSnapshotFromCloud(AzureAuthModel credentials, List<string> items, CancellationToken cancellationToken)
        {
            foreach (var file in items)
            {
                var fileName = FileHelper.GetFileName(file);

                await DeleteBlob(credentials, fileName);
            }
        }

        /// <summary>
        /// Changes the tier of each named blob in turn, waiting synchronously on each request, and
        /// returns an already completed task. If one blob fails, the error is logged and rethrown
        /// and the blobs before it keep their new tier.
        /// </summary>
        public Task ChangeAccessTier(AzureAuthModel authModel, List<string> items, StandardBlobTier tier)
        {
            this.logger.LogInfo("ChangeAccessTier method started");

            try
            {
                var blobClient = AzureStorageHelper.CreateBlobClient(authModel);

                var container = blobClient.GetContainerReference(authModel.ContainerName);

                foreach (var item in items)
                {
                    var blob = container.GetBlockBlobReference(item);

                    // Blocks the calling thread until the tier change for this blob is accepted
                    // before moving to the next one.
                    blob.SetStandardBlobTierAsync(tier).GetAwaiter().GetResult();
                }

                this.logger.LogInfo($"Setting acces tier to {tier} for items {StringHelper.IEnumerableToString(items, ", ")} was successfull");

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                this.logger.LogError("ChangeAccessTier error. Message: " + ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Returns true only when every item can be downloaded now, and starts a tier change for
        /// blobs that are still in Archive or Cool and differ from the default tier. The default
        /// tier is read once, using the first item's auth model, and applied to all items. Any
        /// exception retries the whole pass through HandleExceptionWithRetryCount; an empty input
        /// returns true without a network call.
        /// </summary>
        public async Task<bool> AllItemsRestoredAsync(IEnumerable<ItemMovedFromArchiceModel> itemMovedFromArchiceModels)
        {
            logger.LogInfo("Checking if all items available for download...");

            bool result = true;
            bool operationCompletedSuccessfully = false;
            int retryCount = 0;
            do
            {
                try
                {
                    if (itemMovedFromArchiceModels.Any())
                    {
                        var firstProcessingItem = itemMovedFromArchiceModels.First();

                        // These four values from the first item's auth model are passed in this
                        // order to GetStandardBlobTier.
                        var containerName = firstProcessingItem.AzureAuthModel.AccountName;
                        var containerConnectionString = firstProcessingItem.AzureAuthModel.AccountKey;
                        var endpoint = firstProcessingItem.AzureAuthModel.ContainerName;
                        var loginRegion = firstProcessingItem.AzureAuthModel.LoginRegion;

                        var standartBlobTierModel = await AzureValidationHelper.GetStandardBlobTier(logger, containerName, containerConnectionString, endpoint, loginRegion);

                        foreach (var itemToRestore in itemMovedFromArchiceModels)
                        {
                            var blobName = FileHelper.GetFileName(itemToRestore.FilePath);
                            // This call may itself request a tier change, so one pass both reports
                            // status and starts rehydration where needed.
                            var itemStatus = await CheckAccessTierAndMoveToDefault(itemToRestore.AzureAuthModel, blobName, standartBlobTierModel, itemToRestore.CancellationToken);

                            if (itemStatus == AzureDownloadProgressState.RestoreFromAzure)
                            {
                                logger.LogInfo($"item {itemToRestore.FilePath} restore status: {itemStatus}");
                            }
                            else
                            {
                                logger.LogWarning($"item {itemToRestore.FilePath} restore status: {itemStatus}");
                            }

                            // The result is true only if every item reports RestoreFromAzure. One
                            // item still rehydrating makes the whole result false.
                            result &= itemStatus == AzureDownloadProgressState.RestoreFromAzure;

                            // Marks the pass finished; the loop ends after the foreach unless an
                            // exception sends control to the retry handler.
                            operationCompletedSuccessfully = true;
                        }
                    }
                    else
                    {
                        operationCompletedSuccessfully = true;
                    }
                }
                catch (Exception ex)
                {
                    // Rethrows for not-found errors or when retries run out; otherwise sleeps and
                    // lets the do-while start the pass again.
                    HandleExceptionWithRetryCount(ex, nameof(AllItemsRestoredAsync), ref retryCount);
                }

            } while (!operationCompletedSuccessfully);
            
            return result;
        }

        /// <summary>
        /// Decides whether a blob can be read now or must first change tier. A Cool blob is treated
        /// as ready unless the default tier is Hot; every other case is handled by the internal
        /// method.
        /// </summary>
        private async Task<AzureDownloadProgressState> CheckAccessTierAndMoveToDefault(AzureAuthModel azureAuthModel, string blobName, AzureStandartBlobTierModel standartBlobTier, CancellationToken cancellationToken)
        {
            // Fetches the blob reference with its properties, since the current tier and
            // rehydration status are read from Properties below.
            var cloudBlob = await AzureStorageHelper.GetCloudBlockBlobReference(azureAuthModel, blobName, cancellationToken);

            var currentBlobAccessTier = cloudBlob.Properties.StandardBlobTier;

            // Maps the numeric tier id from the validation helper to the SDK enum; ids outside 0
            // to 3 become Unknown.
            var defaultAccessTier = ConvertAzureStandartBlobTierModel(standartBlobTier);

            // Example: blob in Cool, default Cool or Archive, returns RestoreFromAzure with no
            // request sent; blob in Cool with default Hot falls through and is moved to Hot.
            if (currentBlobAccessTier == StandardBlobTier.Cool && defaultAccessTier != StandardBlobTier.Hot)
            {
                return AzureDownloadProgressState.RestoreFromAzure;
            }

            return await CheckAccessTierAndMoveToDefaultInternal(this.logger, cloudBlob, currentBlobAccessTier, defaultAccessTier);
        }

        /// <summary>
        /// For a blob in Archive or Cool whose tier differs from the default, either reports a
        /// rehydration already pending or requests a move to the default tier; both cases return
        /// the Requested state for the source tier. Hot blobs, and blobs already on the default
        /// tier, return RestoreFromAzure.
        /// </summary>
        private async Task<AzureDownloadProgressState> CheckAccessTierAndMoveToDefaultInternal(ILog logger, CloudBlockBlob cloudBlob, StandardBlobTier? currentBlobAccessTier, StandardBlobTier defaultAccessTier)
        {
            if ((currentBlobAccessTier == StandardBlobTier.Archive || currentBlobAccessTier == StandardBlobTier.Cool) && currentBlobAccessTier != defaultAccessTier)
            {
                // A pending rehydration must not be requested again, so this only reports the
                // state and returns.
                if (cloudBlob.Properties.RehydrationStatus == RehydrationStatus.PendingToCool || cloudBlob.Properties.RehydrationStatus == RehydrationStatus.PendingToHot)
                {
                    logger.LogWarning($"... moving from {currentBlobAccessTier} access tier still in progress. Check status later");

                    // Archive maps to RequestedFromArchive and Cool maps to RequestedFromCool, both
                    // while pending and right after a new request.
                    return currentBlobAccessTier == StandardBlobTier.Archive ? AzureDownloadProgressState.RequestedFromArchive : AzureDownloadProgressState.RequestedFromCool;
                }

                logger.LogWarning($"... requesting from {currentBlobAccessTier} access tier...");

                // Example: blob in Archive, default Hot, nothing pending; this sends the change to
                // Hot and the method returns RequestedFromArchive, so the caller's overall result
                // is false until a later check.
                await cloudBlob.SetStandardBlobTierAsync(defaultAccessTier);

                logger.LogWarning($"... requested for moving from {currentBlobAccessTier} to {defaultAccessTier}...OK. Check status later");

                return currentBlobAccessTier == StandardBlobTier.Archive ? AzureDownloadProgressState.RequestedFromArchive : AzureDownloadProgressState.RequestedFromCool;
            }

            return AzureDownloadProgressState.RestoreFromAzure;
        }

        /// <summary>
        /// Returns the bytes still to download: the blob size from the cloud minus the size
        /// PartRequestProcessorHelper attributes to the parts already downloaded. Used only for
        /// resumed downloads to report accurate totals.
        /// </summary>
        private async Task<long> CalculateDownloadingSize(AzureAuthModel credentials, long downloadPartSize, string pathToDownload, List<int> alreadyDownloadedParts, CancellationToken token = default(CancellationToken))
        {
            try
            {
                var fileName = FileHelper.GetFileName(pathToDownload);

                // Throws AzureBlobNotExistException only when the helper returns null; a name that
                // is absent in the container is caught by the size lookup below, which throws the
                // same exception type.
                var exists = AzureStorageHelper.GetBlockBlobReference(credentials, fileName);

                if (exists == null)
                {
                    throw new AzureBlobNotExistException("Blob with name '" + fileName + "' not exist in container: " + credentials.ContainerName);
                }

                // This repeats the size lookup Download already made for the same path, so a
                // resumed file costs a second listing request.
                var blobSize = await CalculateFileSizeInCloud(credentials, pathToDownload, token);

                var sizeToSubstruct = PartRequestProcessorHelper.CalculateAlreadyProcessedFileSize(alreadyDownloadedParts, blobSize, downloadPartSize);

                return blobSize - sizeToSubstruct;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Gets the blob size through the by-path lookup, which throws AzureBlobNotExistException
        /// when no blob matches the file name; zero is returned only if that lookup gives back null
        /// or an empty list.
        /// </summary>
        private async Task<long> CalculateFileSizeInCloud(AzureAuthModel credentials, string pathToDownload, CancellationToken token)
        {
            var itemsInCloud = await GetListOfFilesInCloudWithGivenFilePathsAsync(
                                                credentials, new List<string> { pathToDownload }, token);

            if (itemsInCloud != null && itemsInCloud.Any())
            {
                return itemsInCloud.First().Size;
            }

            return 0;
        }

        /// <summary>
        /// Queues one upload processor per file and runs them together, limited by
        /// parallelFilesUpload. Totals and timing cover all files, while the job id logged is the
        /// one from the last parameter object.
        /// </summary>
        private async Task Upload(AzureAuthModel credentials, List<UploadAdditionalParameters> uploadAdditionalParameters, CancellationToken token = default(CancellationToken))
        {
            AzureUploadPartRequestProcessor uploadPartsRequestProcessor = null;

            var tasksManager = new TaskExecutionManager(this.logger, this.parallelFilesUpload);

            var totalTimer = new Stopwatch();

            var totalFilesSizeToUpload = 0L;

            var fileSizeBytes = 0L;

            var jobId = string.Empty;

            try
            {
                totalTimer.Start();

                foreach (var uploadAdditionalParameter in uploadAdditionalParameters)
                {
                    // Each parameter must be an AzureUploadedPartsInfo, since the processor below
                    // needs its Azure-specific uploaded-parts data.
                    var azureAdditionalUploadParameter = (AzureUploadedPartsInfo)uploadAdditionalParameter;

                    if (azureAdditionalUploadParameter == null)
                    {
                        throw new Exception("Incorrect upload additional parameters type. " +
                            $"Expected: {typeof(AzureUploadedPartsInfo)}." +                            
                            $"Actual: {uploadAdditionalParameter.GetType().Name}");
                    }

                    // Local file size, read before uploading, used only for the total size and
                    // speed in the log.
                    fileSizeBytes = FileHelper.GetFileSize(azureAdditionalUploadParameter.FilePath);

                    jobId = azureAdditionalUploadParameter.JobMetaInfo;

                    uploadPartsRequestProcessor = new AzureUploadPartRequestProcessor(this.configuration, this.logger, credentials, credentials.ContainerName, this.partSize, this.maxUploadSimultaneousNetConnections, this.throttlingRetryTimeoutSec, azureAdditionalUploadParameter);
                    // The handler forwards each progress report through OnUploadProgressChanged;
                    // the subscription is made before the task is queued so no early report is
                    // missed.
                    uploadPartsRequestProcessor.Progress += MultipartUploadProgressHandler;

                    // Only queues the work; nothing is uploaded until ProcessTasks is awaited
                    // after the loop.
                    tasksManager.AddTask(uploadPartsRequestProcessor.ProcessAsync, azureAdditionalUploadParameter.FilePath);

                    totalFilesSizeToUpload += fileSizeBytes;
                }

                // All files are uploaded here; the token is passed so cancellation reaches the
                // queued tasks.
                await tasksManager.ProcessTasks(token);

                totalTimer.Stop();

                this.logger.LogInfo($"UploadAsync:: Job id: {jobId}. Uploading finished.");

                this.logger.LogInfo($"MultipartUploader:: Job id: {jobId}. Time elapsed: {totalTimer.Elapsed.TotalSeconds} sec");
                this.logger.LogInfo($"MultipartUploader::Files total size: {(totalFilesSizeToUpload / 1024.0 / 1024.0):F2} MB");

                // After cancellation the elapsed time does not match the bytes sent, so the speed
                // line is skipped. Example: 200 MB in 40 s gives 5.00 MB/sec.
                if (!token.IsCancellationRequested)
                {
                    this.logger.LogInfo($"MultipartUploader:: Job id: {jobId}. Upload speed: {totalFilesSizeToUpload / ((double)totalTimer.ElapsedMilliseconds / 1000.0) / 1024.0 / 1024.0:F2} MB/sec");
                }
            }
            catch (Exception ex)
            {
                // HandleException logs with the job id and rethrows, so the catch does not swallow
                // the failure.
                HandleException(ex, jobId);
            }
            finally
            {
                // Unsubscribes the handler from the processor still held in this variable once all
                // work has ended.
                if (uploadPartsRequestProcessor != null)
                {
                    uploadPartsRequestProcessor.Progress -= MultipartUploadProgressHandler;
                }
            }
        }

        /// <summary>
        /// For each file, reads its cloud size under the retry loop, builds a fresh or resuming
        /// download processor, and queues it; all files then run together limited by
        /// parallelFilesDownload. The logged totals count only the bytes still to fetch for resumed
        /// files.
        /// </summary>
        private async Task Download(AzureAuthModel credentials, List<DownloadAdditionalParameters> downloadparametersList, CancellationToken token = default(CancellationToken))
        {
            AzureDownloadPartRequestProcessor downloadPartRequestProcessor = null;
            var fileSize = 0L;
            var tasksManager = new TaskExecutionManager(this.logger, this.parallelFilesDownload);
            var totalTimer = new Stopwatch();
            var totalDownloadedFileSize = 0L;
            var pathToDownload = string.Empty;
            var currentDownloadpartSize = 0L;
            var jobMetaInfo = string.Empty;

            try
            {
                totalTimer.Start();

                foreach (var downloadparameters in downloadparametersList)
                {
                    // A part size of zero in the parameters means use the configured default in
                    // bytes; a resumed download should keep the size it started with, otherwise
                    // part numbers would not line up.
                    currentDownloadpartSize = downloadparameters.PartSize == 0 ? this.partSize : downloadparameters.PartSize;
                    var downloadSize = 0L;
                    pathToDownload = downloadparameters.FilePath;
                    bool getFileSizeOperationFinishedSuccessfully = false;
                    int retryCount = 0;
                    // Retries the size lookup until it succeeds; a missing blob is rethrown at
                    // once and other errors stop after maxRetryCount attempts.
                    do
                    {
                        try
                        {
                            fileSize = await CalculateFileSizeInCloud(credentials, pathToDownload, token);

                            getFileSizeOperationFinishedSuccessfully = true;
                        }
                        catch (Exception ex)
                        {
                            HandleExceptionWithRetryCount(ex, nameof(CalculateFileSizeInCloud), ref retryCount);
                        }
                    } while (!getFileSizeOperationFinishedSuccessfully);

                    // Already downloaded part numbers mean a resumed download: the processor gets
                    // them so it can skip those parts, and only the remaining bytes are added to
                    // the total.
                    if (downloadparameters.DownloadedPartsNumbers.Any())
                    {
                        jobMetaInfo = downloadparameters.JobMetaInfo;
                        downloadPartRequestProcessor = new AzureDownloadPartRequestProcessor(
                        this.configuration,
                        this.logger, 
                        credentials, 
                        pathToDownload,
                        credentials.ContainerName, 
                        currentDownloadpartSize, 
                        this.maxDownloadSimultaneousNetConnections, 
                        this.throttlingRetryTimeoutSec,
                        downloadparameters.JobMetaInfo,
                        downloadparameters.DownloadedPartsNumbers);
                        downloadSize = await CalculateDownloadingSize(credentials, currentDownloadpartSize, pathToDownload, downloadparameters.DownloadedPartsNumbers, token);
                    }
                    else
                    {
                        jobMetaInfo = downloadparameters.JobMetaInfo;
                        downloadPartRequestProcessor = new AzureDownloadPartRequestProcessor(
                        this.configuration,
                        this.logger,
                        credentials,
                        pathToDownload,
                        credentials.ContainerName,
                        currentDownloadpartSize,
                        this.maxDownloadSimultaneousNetConnections,
                        this.throttlingRetryTimeoutSec,
                        downloadparameters.JobMetaInfo);
                        // A fresh download counts the whole blob size toward the total.
                        downloadSize = fileSize;
                    }

                    // Forwards progress through OnDownloadProgressChanged; subscribed before
                    // queueing so the first report is not lost.
                    downloadPartRequestProcessor.Progress += DownloadProgressHandler;

                    tasksManager.AddTask(downloadPartRequestProcessor.ProcessAsync, pathToDownload);

                    totalDownloadedFileSize += downloadSize;
                }

                // Runs all queued downloads; the token is passed so cancellation reaches them.
                await tasksManager.ProcessTasks(token);

                // The path and job id logged are those of the last file in the list, not of every
                // file.
                logger.LogInfo(".... DownloadAsync :: JobId: " + jobMetaInfo + ". File path: " + pathToDownload + ". Download finished.");

                totalTimer.Stop();

                this.logger.LogInfo($"MultipartDownloader::  JobId: {jobMetaInfo}. Time elapsed:  {totalTimer.Elapsed.TotalSeconds:F2} sec");
                this.logger.LogInfo($"MultipartDownloader::  JobId: {jobMetaInfo}. Downloaded size:  {(totalDownloadedFileSize / 1024.0 / 1024.0):F2} MB");
                // Speed is total bytes over elapsed seconds in MB/sec; example: 300 MB in 60 s
                // gives 5.00 MB/sec.
                this.logger.LogInfo($"MultipartDownloader::  JobId: {jobMetaInfo}. Download speed: {totalDownloadedFileSize / ((double)totalTimer.ElapsedMilliseconds / 1000.0) / 1024.0 / 1024.0:F2} MB/sec");
            }
            catch (Exception ex)
            {
                // Logs with the job id and rethrows, so callers still see the original exception.
                this.HandleException(ex, jobMetaInfo);
            }
            finally
            {
                if (downloadPartRequestProcessor != null)
                {
                    downloadPartRequestProcessor.Progress -= DownloadProgressHandler;
                }
            }
        }

        /// <summary>
        /// Builds a multi-line log text from a StorageException: message, HTTP status, the service
        /// error code and message, each additional detail as a key and value pair, and the inner
        /// exception type and message. Each nested part is written only when present.
        /// </summary>
        private string PrintStorageException(StorageException storageException)
        {
            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine("AzureStorageOperations. Message: " + storageException.Message);

            logInfo.AppendLine("AzureStorageOperations. RequestInformation:");

            if (storageException.RequestInformation != null)
            {
                logInfo.AppendLine($"{nameof(AzureStorageOperations)}: RequestInformation: HTTP Status Code: {storageException.RequestInformation.HttpStatusCode}");
                logInfo.AppendLine($"{nameof(AzureStorageOperations)}: RequestInformation: HTTP Status Message: {storageException.RequestInformation.HttpStatusMessage}");

                if (storageException.RequestInformation.ExtendedErrorInformation != null)
                {
                    logInfo.AppendLine($"{nameof(AzureStorageOperations)}: RequestInformation: ExtendedErrorInformation: ErrorCode: {storageException.RequestInformation.ExtendedErrorInformation.ErrorCode}");
                    logInfo.AppendLine($"{nameof(AzureStorageOperations)}: RequestInformation: ExtendedErrorInformation: ErrorMessage: {storageException.RequestInformation.ExtendedErrorInformation.ErrorMessage}");

                    if (storageException.RequestInformation.ExtendedErrorInformation.AdditionalDetails != null && storageException.RequestInformation.ExtendedErrorInformation.AdditionalDetails.Any())
                    {
                        logInfo.AppendLine($"{nameof(AzureStorageOperations)}: RequestInformation: ExtendedErrorInformation: AdditionalDetails:");

                        foreach (var item in storageException.RequestInformation.ExtendedErrorInformation.AdditionalDetails)
                        {
                            logInfo.AppendLine($"{nameof(AzureStorageOperations)}: RequestInformation: ExtendedErrorInformation: AdditionalDetails: KEY: {item.Key}, VALUE: {item.Value}");
                        }
                    }
                }
            }

            if (storageException.InnerException != null)
            {
                logInfo.AppendLine($"AzureOperations:   InnerException: Type: {storageException.InnerException.GetType().Name}, Message: {storageException.InnerException.Message}");
            }

            logInfo.AppendLine();

            return logInfo.ToString();
        }

        /// <summary>
        /// Logs the exception, prefixed with the job id when one is given, then rethrows it.
        /// Storage exceptions get the full request details from PrintStorageException; every other
        /// non-null exception is rethrown after its message, and only a null exception returns
        /// quietly.
        /// </summary>
        private void HandleException(Exception e, string jobId = null)
        {
            var jobIdString = string.Empty;
            if (!string.IsNullOrEmpty(jobId))
            {
                jobIdString = "Job id: " + jobId;
            }

            if (e is StorageException)
            {
                logger.LogError("AzureStorageOperations:: " + jobIdString + " StorageException occured");
                logger.LogError(PrintStorageException(e as StorageException));
                throw e;
            }
            if (e is WebException)
            {
                logger.LogError($"AzureStorageOperations:: " + jobIdString + " WebException occured");
                logger.LogError((e as WebException).Message);
                throw e;
            }
            else if (e != null)
            {
                logger.LogError("AzureStorageOperations:: " + jobIdString + " " + e.GetType().Name + " occured");
                logger.LogError(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Keeps only items whose exact runtime type is CloudBlockBlob; directories and other blob
        /// types from a listing are skipped.
        /// </summary>
        private List<AzureItemInfo> CreateAzureBlobBlockItemsFromBlobResultSegment(IEnumerable<IListBlobItem> cloudBlockItem)
        {
            var blobStorageItemInfoList = new List<AzureItemInfo>();

            foreach (var item in cloudBlockItem)
            {
                if (item.GetType() == typeof(CloudBlockBlob))
                {
                    var bloc = (CloudBlockBlob)item;

                    blobStorageItemInfoList.Add(new AzureItemInfo()
                    {
                        KeyName = bloc.Name,
                        ContainerName = bloc.Container.Name,
                        Size = bloc.Properties.Length,
                        Uri = bloc.Uri.ToString()
                    });
                }
            }

            return blobStorageItemInfoList;
        }

        /// <summary>
        /// Converts the processor's progress object to the public event argument by cast and raises
        /// OnUploadProgressChanged if anyone subscribed.
        /// </summary>
        private void MultipartUploadProgressHandler(AzureUploadProgress uploadProgress)
        {
            this.OnUploadProgressChanged?.Invoke((ReplicationItemUploadEventArgs)uploadProgress);
        }

        /// <summary>
        /// Same forwarding for downloads; with no subscribers the progress report is dropped.
        /// </summary>
        private void DownloadProgressHandler(AzureDownloadProgress downloadProgress)
        {
            this.OnDownloadProgressChanged?.Invoke((ReplicationItemDownloadEventArgs)downloadProgress);
        }

        /// <summary>
        /// Chooses a listing strategy from the browse parameters and retries it through
        /// HandleExceptionWithRetryCount until it succeeds. A prefix with no limit pages through
        /// every match; a prefix with a limit reads one segment; StartFromKey returns the blobs
        /// after that key; a bare limit reads one segment; otherwise one default segment is read.
        /// </summary>
        private async Task<List<IListBlobItem>> GetCloudBlockBlobsWithRetryCountOnException(AzureAuthModel azureCredentials, BrowsingParametersModel browseParameters,  CancellationToken cancellationToken)
        {

            int retryCount = 0;

            bool operationFinishedSuccessfully = false;

            BlobResultSegment blobResultSegment = null;

            var blobItems = new List<CloudBlockBlob>();

            do
            {
                try
                {
                    // The client and container reference are rebuilt on every attempt, so a retry
                    // starts from a new client.
                    var blobClient = AzureStorageHelper.CreateBlobClient(azureCredentials);

                    CloudBlobContainer container = blobClient.GetContainerReference(azureCredentials.ContainerName);

                    if (!string.IsNullOrEmpty(browseParameters.Prefix))
                    {
                        this.logger.LogInfo("Getting blobs by prefix: " + browseParameters.Prefix);

                        // A limit of zero means no limit here, so all pages for the prefix are
                        // read.
                        if (browseParameters.MaxNumberOfKeysInResponse == 0)
                        {
                            blobItems.AddRange(await this.GetListOfCloudBlobBlocksUsingPaging(container, browseParameters.Prefix, cancellationToken));
                        }
                        else
                        {
                            // A single request with a result cap; any further blobs past the cap
                            // are not fetched.
                            blobResultSegment = await container.ListBlobsSegmentedAsync(browseParameters.Prefix, true, BlobListingDetails.All, browseParameters.MaxNumberOfKeysInResponse, null, null, null, cancellationToken);
                        }
                    }
                    else if(!string.IsNullOrEmpty(browseParameters.StartFromKey))
                    {
                        // Reads the whole container and slices it in memory, so cost grows with
                        // container size, not with the page asked for.
                        blobItems.AddRange(await this.GetListOfCloudBlockBlobsStartingFromFile(container, browseParameters, cancellationToken));
                    }
                    else if (browseParameters.MaxNumberOfKeysInResponse != 0)
                    {
                        blobResultSegment =
                                      await container.ListBlobsSegmentedAsync(browseParameters.Prefix, true, BlobListingDetails.All, browseParameters.MaxNumberOfKeysInResponse, null, null, null, cancellationToken);
                    }
                    else
                    {
                        // With no prefix, start key or limit, this reads one segment from the
                        // start of the container, so a large container may not be returned in
                        // full.
                        blobResultSegment = await container.ListBlobsSegmentedAsync(new BlobContinuationToken());
                    }

                    operationFinishedSuccessfully = true;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithRetryCount(ex, nameof(GetListOfFilesInCloudAsync), ref retryCount);
                }
            } while (!operationFinishedSuccessfully);

            // Segment results are filtered here; paged results above were added directly.
            if (blobResultSegment != null)
            {
                foreach (var item in blobResultSegment.Results)
                {
                    if (item.GetType() == typeof(CloudBlockBlob))
                    {
                        var blobItem = (CloudBlockBlob)item;

                        // Blobs with no LastModified value are left out of single-segment results.
                        if (blobItem.Properties.LastModified != null)
                        {
                            blobItems.Add((CloudBlockBlob)item);
                        }
                    }
                }
            }
           
            return new List<IListBlobItem>(blobItems);
        }

        /// <summary>
        /// Returns the blobs that follow StartFromKey in listing order, at most
        /// MaxNumberOfKeysInResponse of them when that is non-zero. Example: 10 blobs, key at index
        /// 3, limit 5: startIndex 4, 10 - 4 = 6 &gt; 5, so endIndex 9 and indexes 4 to 8 are
        /// returned; with limit 10, endIndex is 10 and indexes 4 to 9 are returned.
        /// </summary>
        private async Task<List<CloudBlockBlob>> GetListOfCloudBlockBlobsStartingFromFile(CloudBlobContainer container, BrowsingParametersModel browseParameters, CancellationToken cancellationToken)
        {
            var finalList = new List<CloudBlockBlob>();

            var itemsList = new List<CloudBlockBlob>();

            var startIndex = 0;
            int endIndex = 0;

            try
            {
                // An empty prefix pages through the whole container; blobs without LastModified
                // are removed before indexes are computed.
                itemsList = (await GetListOfCloudBlobBlocksUsingPaging(container, string.Empty, cancellationToken))
                    .Where(s => s.Properties.LastModified != null).ToList();

                // When no blob has the start key, FirstOrDefault gives null, IndexOf gives -1 and
                // startIndex becomes 0, which the next check treats as no more items.
                startIndex = (itemsList.IndexOf(itemsList.FirstOrDefault(s => s.Name == browseParameters.StartFromKey))) + 1;

                if(startIndex == 0)
                {
                    return new List<CloudBlockBlob>(); //no more items
                }

                if (browseParameters.MaxNumberOfKeysInResponse != 0)
                {
                    logger.LogInfo($"Getting blobs by range. Range count {browseParameters.MaxNumberOfKeysInResponse}. Start from key: {browseParameters.StartFromKey}");

                    // Clamps the end so the slice never runs past the list: the end is startIndex
                    // plus the limit only if that many items remain.
                    endIndex = (itemsList.Count() - startIndex) > browseParameters.MaxNumberOfKeysInResponse ? browseParameters.MaxNumberOfKeysInResponse + startIndex : itemsList.Count();
                }
                else
                {
                    endIndex = itemsList.Count();
                }

                for (int i = startIndex; i < endIndex; i++)
                {
                    finalList.Add(itemsList[i]);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);

                throw;
            }
            finally
            {
                itemsList = null;
            }

            return finalList;
        }

        /// <summary>
        /// Reads all block blobs with the given prefix page by page
        /// </summary>
        private async Task<List<CloudBlockBlob>> GetListOfCloudBlobBlocksUsingPaging(CloudBlobContainer container, string prefix, CancellationToken cancellationToken)
        {
            var blobItems = new List<CloudBlockBlob>();
            BlobContinuationToken blobContinuationToken = null;

            do
            {
                // Requests pages of up to 100 block blobs in a flat listing, each continuing from
                // the token of the previous page. Example: 250 matching blobs take three requests
                // of 100, 100 and 50.
                var resultSegment = await container.ListBlobsSegmentedAsync(prefix, true, BlobListingDetails.All, 100, blobContinuationToken, null, null, cancellationToken);

                if (resultSegment != null)
                {
                    foreach (var blobItem in resultSegment.Results)
                    {
                        if (blobItem.GetType() == typeof(CloudBlockBlob))
                        {
                            blobItems.Add((CloudBlockBlob)blobItem);
                        }
                    }

                    // A null continuation token from the service marks the last page and ends the
                    // loop.
                    blobContinuationToken = resultSegment.ContinuationToken;
                }
            } while (blobContinuationToken != null);

            return blobItems;
        }

        /// <summary>
        /// Decides the fate of one failed attempt in a retry loop. Not-found errors for a container
        /// or blob, on the exception or its innermost one, are rethrown at once; other errors,
        /// connection loss included, count as an attempt. Example with maxRetryCount 3: failures
        /// one and two each log and sleep, failure three throws RetryCountExceededException
        /// carrying the innermost exception.
        /// </summary>
        private void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount)
        {
            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

            // Connection loss is logged with its native error code and then falls through to the
            // retry counting below.
            if (ErrorsHelper.DetectConnectionLostException(e))
            {
                var netErrorCode = ErrorsHelper.GetNativeErrorCode(e);

                logger.LogError($"{nameof(AzureStorageOperations)}::{methodName}:: Error message: {innerMostException.Message}. Native error code: {netErrorCode}");
            }
            else if (e is AzureContainerNotFound || e is AzureBlobNotExistException ||
                     innerMostException is AzureContainerNotFound || innerMostException is AzureBlobNotExistException)
            {
                logger.LogError($"{nameof(AzureStorageOperations)}::{methodName}: Azure container or blob was not found");

                throw e;
            }

            logger.LogError($"Retry count: {++retryCount}");

            if (retryCount >= maxRetryCount)
            {
                var message = $"Retry count exceeded {maxRetryCount}. Error message: {innerMostException.Message}";
                logger.LogError(message);

                // The caller's loop ends here; the exception wraps the innermost cause instead of
                // the outer exception.
                throw new RetryCountExceededException(message, innerMostException);
            }

            logger.LogError($"{nameof(AzureStorageOperations)}::{methodName}:: Error message: " + innerMostException.Message);

            //retrying timer
            logger.LogWarning(string.Format("Retrying::throttling for {0} seconds...  ", throttlingRetryTimeoutSec));
            // Blocks the current thread for the throttling delay instead of awaiting, then returns
            // so the caller's loop tries again.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
        }

        /// <summary>
        /// Maps the tier id 0 to Unknown, 1 to Hot, 2 to Cool and 3 to Archive; any other id also
        /// gives Unknown.
        /// </summary>
        private StandardBlobTier ConvertAzureStandartBlobTierModel(AzureStandartBlobTierModel azureStandartBlobTierModel)
        {
            switch(azureStandartBlobTierModel.StandartBlobTierId)
            {
                case 0:

                    return StandardBlobTier.Unknown;

                case 1:

                    return StandardBlobTier.Hot;

                case 2:

                    return StandardBlobTier.Cool;

                case 3:

                    return StandardBlobTier.Archive;

                default:

                    return StandardBlobTier.Unknown;
            }
        }

        /// <summary>
        /// Clamps the upload and download parallel-file counts separately to 1 to 100; zero or
        /// negative becomes 1 and anything above 100 becomes 100.
        /// </summary>
        private void SetParrallelFilesCountProcessing(int puf, int pdf)
        {
            if (puf <= 0)
            {
                parallelFilesUpload = 1;
            }
            else if(puf > 100)
            {
                parallelFilesUpload = 100;
            }
            else
            {
                parallelFilesUpload = puf;
            }


            if (pdf <= 0)
            {
                parallelFilesDownload = 1;
            }
            else if(pdf > 100)
            {
                parallelFilesDownload = 100;
            }
            else
            {
                parallelFilesDownload = pdf;
            }
        }
    }
}
