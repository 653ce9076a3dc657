/*
 * Performs blob work against one Azure Storage container: listing, lookup by name, existence
 * checks, deletion, access-tier changes, archive rehydration checks, and parallel multi-file
 * upload and download. Entry points that take AuthModelBase first check that the credentials are
 * an AzureAuthModel. Listing then goes through GetCloudBlockBlobsWithRetryCountOnException.
 * Transfers go through Upload and Download, which build one part processor per file and queue it
 * on a TaskExecutionManager created with the clamped parallel-file count. The retrying loops share
 * HandleExceptionWithRetryCount, which counts failures against maxRetryCount and waits between
 * attempts. HandleException logs and rethrows, and the processors' progress is relayed through the
 * two public events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using CloudInteractionManager.AzureInteraction;
using CloudInteractionManager.AzureInteraction.Exceptions;
using CloudInteractionManager.AzureInteraction.Interfaces;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.AzureInteraction
{
    /// <inheritdoc/>
    public class AzureStorageOperations : IAzureStorageOperations
    {
        /// <inheritdoc/>
        public event Action<ReplicationItemDownloadEventArgs> OnDownloadProgressChanged;

        /// <inheritdoc/>
        public event Action<ReplicationItemUploadEventArgs> OnUploadProgressChanged;

        private ILog logger;

        /// <summary>
        /// Handed unchanged to every upload and download part processor this class creates.
        /// </summary>
        private IConfiguration configuration;

        /// <summary>
        /// Default part size in bytes, already converted from the megabyte setting; Download uses
        /// it when a file's parameters give a part size of 0.
        /// </summary>
        private long partSize;
        /// <summary>
        /// Failure limit for each retrying loop; HandleExceptionWithRetryCount throws once the
        /// running count reaches this value.
        /// </summary>
        private int maxRetryCount;
        /// <summary>
        /// Passed to each upload part processor; it is not used in this class otherwise.
        /// </summary>
        private int maxUploadSimultaneousNetConnections;
        private int maxDownloadSimultaneousNetConnections;
        /// <summary>
        /// Seconds to wait between retry attempts, and also passed to every part processor.
        /// </summary>
        private int throttlingRetryTimeoutSec;
        /// <summary>
        /// Both parallel-file counts are kept within 1 to 100 by SetParrallelFilesCountProcessing
        /// and size the TaskExecutionManager used for one Upload or Download call.
        /// </summary>
        private int parallelFilesUpload;
        private int parallelFilesDownload;

        /// <summary>
        /// Initializes an instance of <see cref="AzureStorageOperations"/>
        /// </summary>
        /// <param name="log">Logger</param>
        /// <param name="configuration">Configuration</param>
        public AzureStorageOperations(ILog log, IConfiguration configuration)
            : this(log, configuration, int.Parse(configuration["RetryCountMaxValue"]), int.Parse(configuration["MaxAzureUploadSimultaneousNetConnections"]), int.Parse(configuration["MaxAzureDownloadSimultaneousNetConnections"]), int.Parse(configuration["AzurePartSizeMb"]), int.Parse(configuration["ThrottlingRetryTimeoutSec"]), int.Parse(configuration["AzureParallelFilesUpload"]), int.Parse(configuration["AzureParallelFilesDownload"]))
        {
            // This body runs after the chained constructor has set every field. The seven settings
            // reach that constructor through int.Parse, so a missing key (null) or a non-numeric
            // value throws before any field is assigned.
            logger = log;
            this.configuration = configuration;
        }

        /// <summary>
        /// Initializes an instance of <see cref="AzureStorageOperations"/>
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="configuration">Configuration</param>
        /// <param name="maxRetryCount">Max count of times to do retry </param>
        /// <param name="maxUploadSimultaneousNetConnections">Max number of net connections to do simultaneousl</param>
        /// <param name="maxDownloadSimultaneousNetConnections">Max number of net connections to do simultaneousl</param>
        /// <param name="partSize">Part size to upload </param>
        /// <param name="throttlingRetryTimeoutSec">Retry timeoutbetween requests</param>
        /// <param name="parallelFIlesUpload">Parallel file upload count</param>
        /// <param name="parallelFIlesDownload">Parallel file download count</param>
        public AzureStorageOperations(ILog logger, IConfiguration configuration, int maxRetryCount, int maxUploadSimultaneousNetConnections, int maxDownloadSimultaneousNetConnections, long partSize, int throttlingRetryTimeoutSec, int parallelFIlesUpload, int parallelFIlesDownload)
        {
            this.logger = logger;
            this.configuration = configuration;
            // The multiplication is done in long because the parameter is long, so large settings
            // do not overflow int; for example 8 becomes 8 * 1024 * 1024 = 8,388,608 bytes.
            this.partSize = partSize * 1024 * 1024; // convert to bytes
            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            // Clamps the two parallel counts rather than rejecting them, so 0 or negative becomes
            // 1 and 250 becomes 100.
            SetParrallelFilesCountProcessing(parallelFIlesUpload, parallelFIlesDownload);
        }

        /// <summary>
        /// Deletes the blob if it exists
        /// </summary>
        /// <param name="authModel">Authentification model</param>
        /// <param name="blobName">Blob name</param>
        /// <returns>Task</returns>
        public async Task DeleteBlob(AzureAuthModel authModel, string blobName)
        {
            try
            {
                logger.LogInfo("DeleteBlob method started");
                // The blob name is used exactly as given, with no path stripping.
                // DeleteIfExistsAsync reports false instead of throwing when the blob is absent.
                Response<bool> result = await AzureStorageHelper.CreateServiceClient(authModel).GetBlobContainerClient(authModel.ContainerName).GetBlockBlobClient(blobName).DeleteIfExistsAsync();
                // Response<bool> converts implicitly to its value, so the success line is logged
                // only when a blob was actually removed; an absent blob passes silently.
                if (result)
                {
                    logger.LogInfo($"DeleteBlob result: blob with name: '{blobName}' was deleted successfully");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists all block blobs in the container
        /// </summary>
        /// <param name="authModel">Authentification model</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>List of cloud items in azure</returns>
        public async Task<List<BlobItem>> ListAllBlobs(AzureAuthModel authModel, CancellationToken token)
        {
            try
            {
                // An empty browsing model has no Prefix or StartFromKey, so the retrying lister
                // takes its unfiltered branch; a key limit of 0 there means the whole container is
                // listed.
                return await GetCloudBlockBlobsWithRetryCountOnException(authModel, new BrowsingParametersModel(), token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks whether the blob exists
        /// </summary>
        /// <param name="authModel">Authentification model</param>
        /// <param name="blobName">Blob name to check</param>
        /// <returns>Boolean</returns>
        public async Task<bool> Exists(AzureAuthModel authModel, string blobName)
        {
            try
            {
                logger.LogInfo("Exists method started");

                // The existence check goes straight to the service with no retry loop, so any
                // failure reaches the caller on the first attempt.
                Response<bool> result = await AzureStorageHelper.CreateServiceClient(authModel).GetBlobContainerClient(authModel.ContainerName).GetBlockBlobClient(blobName).ExistsAsync();

                logger.LogInfo($"{nameof(Exists)}result: {result}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
        }

        /// <inheritdoc/>
        public async Task ContinueDownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadparameters, CancellationToken token)
        {
            try
            {
                // Throws for any credential type other than AzureAuthModel, so the cast on the
                // next line only runs on a matching type.
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);
                // Takes the same path as DownloadAsync; whether a file resumes is decided per file
                // inside Download by its DownloadedPartsNumbers list.
                await Download((AzureAuthModel)credentials, downloadparameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task DownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadparameters, CancellationToken token)
        {
            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);
                // Fresh and continued downloads are handled identically here.
                await Download((AzureAuthModel)credentials, downloadparameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task UploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadAdditionalParameters, CancellationToken token)
        {
            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);
                // Upload itself routes failures through HandleException, so any failure reaches
                // this catch already logged.
                await Upload((AzureAuthModel)credentials, uploadAdditionalParameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task ContinueUploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadAdditionalParameters, CancellationToken token)
        {
            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);
                // Same path as UploadAsync.
                await Upload((AzureAuthModel)credentials, uploadAdditionalParameters, token);
            }
            catch (Exception ex)
            {
                // Unlike the other entry points, a failure here goes through HandleException,
                // which logs it again with no job id and then rethrows.
                this.HandleException(ex);
            }
        }

        /// <inheritdoc/>
        public async Task<BaseCloudReplicationItemInfo> GetFileInCloudAsync(
            AuthModelBase credentials,
            string itemName,
            CancellationToken token)
        {
            // The item name becomes a prefix filter capped at one block blob, so the lookup
            // matches any blob whose name starts with itemName, not only an exact name.
            var azureBrowseParameters = new AzureBrowsingParametersModel
            {
                Prefix = itemName,
                MaxNumberOfKeysInResponse = 1
            };

            var result = await GetListOfFilesInCloudAsync(
                credentials,
                azureBrowseParameters,
                token);

            // Yields null when no block blob carries the prefix; callers such as
            // GetListOfFilesInCloudWithGivenFilePathsAsync turn that null into an exception.
            return result.FirstOrDefault();
        }

        /// <inheritdoc/>
        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudAsync(
            AuthModelBase credentials,
            BrowsingParametersModel browseParameters,
            CancellationToken token)
        {
            List<AzureItemInfo> azureReplicationItemsInfo = new List<AzureItemInfo>();
            try
            {
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);
                // This cannot produce null here because the preceding check already ensured the
                // type.
                var azureCredentials = credentials as AzureAuthModel;

                // Retries up to maxRetryCount with the throttling wait between attempts, and
                // returns the list from the last successful attempt only.
                List<BlobItem> cloudBlobBlocks =
                    await GetCloudBlockBlobsWithRetryCountOnException(azureCredentials, browseParameters, token);

                // The conversion drops any item without a block type and copies name, container
                // and byte size into AzureItemInfo.
                azureReplicationItemsInfo.AddRange(CreateAzureBlobBlockItemsFromBlobResultSegment(cloudBlobBlocks, azureCredentials.ContainerName));
            }
            catch (Exception)
            {
                throw;
            }

            // Rewraps the items as the base type the interface returns; an empty listing gives an
            // empty list.
            return new List<BaseCloudReplicationItemInfo>(azureReplicationItemsInfo);
        }

        /// <inheritdoc/>
        /// Creates a List of <see cref="AzureItemInfo"/> that correspond to a params keys list
        /// If an azure blob does not exist with a specified key the method would throw an exception
        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudWithGivenFilePathsAsync(
            AuthModelBase credentials,
            IEnumerable<string> filePaths,
            CancellationToken token)
        {
            // The type check runs before any lookup, so wrong credentials fail even for an empty
            // path list.
            PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<AzureAuthModel>(credentials);
            var azureCredentials = (AzureAuthModel)credentials;

            List<AzureItemInfo> azureReplicationItemsInfo = new List<AzureItemInfo>();

            foreach (string filePath in filePaths)
            {
                // Only the file name part of each path is looked up, so local folder structure
                // does not affect the blob name.
                string fileName = FileHelper.GetFileName(filePath);
                // Each path costs its own prefix listing with retries, so the lookups run one
                // after another.
                var azureBlob = (AzureItemInfo)await GetFileInCloudAsync(
                    credentials,
                    fileName,
                    token);
                if (azureBlob == null)
                {
                    // The first missing name aborts the whole call; items already found for
                    // earlier paths are discarded with it.
                    throw new AzureBlobNotExistException(
                        $"Blob with name '{fileName}' does not exist in container: {azureCredentials.ContainerName}");
                }

                // Results keep the order of filePaths, one item per path.
                azureReplicationItemsInfo.Add(azureBlob);
            }

            return new List<BaseCloudReplicationItemInfo>(azureReplicationItemsInfo);
        }

        /// <inheritdoc/>
        public async Task DeleteSnapshotFromCloud(AzureAuthModel credentials, List<string> items, CancellationToken cancellationToken)
        {
            foreach (string item in items)
            {
                // Reduces each path to its file name, matching how uploads and lookups name blobs.
                string blobName = FileHelper.GetFileName(item);
                // Deletes run one by one; an absent blob is skipped without error, and a failure
                // stops the remaining deletes.
                await DeleteBlob(credentials, blobName);
            }
        }

        /// <inheritdoc/>
        public Task ChangeAccessTier(AzureAuthModel authModel, List<string> items, AccessTier tier)
        {
            logger.LogInfo("ChangeAccessTier method started");
            try
            {
                // One container client serves every item in the loop.
                var containerClient = AzureStorageHelper.CreateServiceClient(authModel).GetBlobContainerClient(authModel.ContainerName);
                foreach (var item in items)
                {
                    // Unlike the delete and lookup paths, the item strings are used as blob names
                    // without file-name stripping.
                    var blobClient = containerClient.GetBlockBlobClient(item);
                    // Runs synchronously per blob; the tier goes through its string form and back
                    // to AccessTier. If one call throws, earlier blobs keep their new tier and
                    // later ones are not touched.
                    blobClient.SetAccessTier(tier.ToString());
                }

                logger.LogInfo($"Setting acces tier to {tier} for items {StringHelper.IEnumerableToString(items)} was successfull");
                // All the work has finished before this point, so the returned task is already
                // complete.
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                logger.LogError("ChangeAccessTier error. Message: " + ex.Message);
                throw;
            }
        }

        /// <inheritdoc/>
        /// Checks that item could be restored from archive
        public async Task<bool> AllItemsRestoredAsync(IEnumerable<ItemMovedFromArchiceModel> itemMovedFromArchiceModels)
        {
            logger.LogInfo("Checking if all items available for download...");

            // Starts true and is ANDed with each item's outcome, so a single item not yet Finished
            // makes the whole answer false.
            var result = true;
            var operationCompletedSuccessfully = false;
            int retryCount = 0;
            do
            {
                try
                {
                    // An empty input counts as success at once and returns true without contacting
                    // the service.
                    if (itemMovedFromArchiceModels.Any())
                    {
                        // The first item's account settings supply the account-wide default tier
                        // used for every item, including items that carry other credentials.
                        var authModel = itemMovedFromArchiceModels.First().AzureAuthModel;
                        AzureStandartBlobTierModel standartBlobTier =
                                await AzureValidationHelper.GetStandardBlobTier(logger, authModel.AccountName, authModel.AccountKey, authModel.ContainerName, authModel.LoginRegion);

                        foreach (var itemToRestore in itemMovedFromArchiceModels)
                        {
                            // The blob name is the file name part of the item's path, and each
                            // item's own cancellation token is used for its lookup.
                            var restoreResult = await CheckAccessTierAndMoveToDefault(itemToRestore.AzureAuthModel, FileHelper.GetFileName(itemToRestore.FilePath), standartBlobTier, itemToRestore.CancellationToken);
                            if (restoreResult == AzureDownloadProgressState.Finished)
                            {
                                logger.LogInfo($"item {itemToRestore.FilePath} restore status: {restoreResult}");
                            }
                            else
                            {
                                logger.LogWarning($"item {itemToRestore.FilePath} restore status: {restoreResult}");
                            }

                            // Example: states Finished, InRehydratePendingToHot, Finished give
                            // true & false & true = false.
                            result &= restoreResult == AzureDownloadProgressState.Finished;
                            // Set inside the loop, so an exception on any item leaves the flag
                            // false only if no earlier item completed; otherwise the loop still
                            // ends.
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
                    // Either waits and lets the do-while rerun the whole check from the first
                    // item, or throws once the retry limit is reached or the container or blob is
                    // missing.
                    this.HandleExceptionWithRetryCount(ex, nameof(this.AllItemsRestoredAsync), ref retryCount);
                }
            }
            while (!operationCompletedSuccessfully);

            return result;
        }

        private async Task<AzureDownloadProgressState> CheckAccessTierAndMoveToDefault(AzureAuthModel azureAuthModel, string blobName, AzureStandartBlobTierModel standartBlobTier, CancellationToken cancellationToken)
        {
            // Reads the blob's current properties, including its access tier and archive status.
            BlockBlobClient cloudBlob = await AzureStorageHelper.GetBlockBlobReference(azureAuthModel, blobName, cancellationToken);
            Response<BlobProperties> properties = await cloudBlob.GetPropertiesAsync();
            var tier = properties.Value.AccessTier;

            // Account default tier id 1 gives Hot, 2 gives Cool, and 3 gives Archive; anything
            // else gives default(AccessTier).
            AccessTier accessTier = ConvertAzureStandartBlobTierModel(standartBlobTier);
            // A Cool blob counts as restored unless the account default is Hot; only then is it
            // moved.
            if (tier == AccessTier.Cool)
            {
                if (accessTier == AccessTier.Hot)
                {
                    return await CheckAccessTierAndMoveToDefaultInternal(logger, cloudBlob, properties.Value, accessTier.ToString());
                }
                else
                {
                    return AzureDownloadProgressState.Finished;
                }
            }

            // Archive and Hot blobs, and Cool blobs under a Hot default, all go to the shared
            // check below.
            return await CheckAccessTierAndMoveToDefaultInternal(logger, cloudBlob, properties.Value, accessTier.ToString());
        }

        private async Task<AzureDownloadProgressState> CheckAccessTierAndMoveToDefaultInternal(ILog logger, BlockBlobClient cloudBlob, BlobProperties properties, AccessTier defaultAccessTier)
        {
            // Only Archive or Cool blobs that differ from the default tier can be in a pending
            // state; every other case is Finished.
            if (properties.AccessTier == AccessTier.Archive || properties.AccessTier == AccessTier.Cool)
            {
                if (properties.AccessTier != defaultAccessTier)
                {
                    // While rehydration is already running, no new tier request is sent, so
                    // repeated checks do not resubmit.
                    if (properties.ArchiveStatus == "rehydrate-pending-to-cool" || properties.ArchiveStatus == "rehydrate-pending-to-hot")
                    {
                        logger.LogWarning("... moving from " + properties.AccessTier + " access tier still in progress. Check status later");
                    }
                    else
                    {
                        logger.LogWarning("... requesting from " + properties.AccessTier + " access tier...");
                        // Asks the service to move the blob to the account default tier; the
                        // change completes later, so the result still reports pending.
                        await cloudBlob.SetAccessTierAsync(defaultAccessTier);
                        logger.LogWarning($"... requested for moving from {properties.AccessTier} to {defaultAccessTier}...OK. Check status later");
                    }

                    // The state follows the blob's current tier, not the target. For example, an
                    // Archive blob with a Cool default returns InRehydratePendingToHot, and a Cool
                    // blob with a Hot default returns InRehydratePendingToCool.
                    return properties.AccessTier == AccessTier.Archive ? AzureDownloadProgressState.InRehydratePendingToHot : AzureDownloadProgressState.InRehydratePendingToCool;
                }
            }

            // Reached for Hot blobs, and for Archive or Cool blobs already on the default tier.
            return AzureDownloadProgressState.Finished;
        }

        #region internals

        private async Task<long> CalculateDownloadingSize(AzureAuthModel credentials, long downloadPartSize, string pathToDownload, List<int> alreadyDownloadedParts, CancellationToken token)
        {
            try
            {
                // The blob name is the file name part of the local download path.
                string blobName = FileHelper.GetFileName(pathToDownload);
                var cloudBlob = AzureStorageHelper.GetBlockBlobReference(credentials, blobName);

                // A null reference stops the resume with AzureBlobNotExistException before the
                // size lookup.
                if (cloudBlob == null)
                {
                    throw new AzureBlobNotExistException(
                        $"Blob with name '{blobName}' not exist in container: {credentials.ContainerName}");
                }

                // The size comes from a listing lookup, which throws AzureBlobNotExistException
                // when no block blob has this name.
                long fileSize = await CalculateFileSizeInCloud(credentials, pathToDownload, token);

                // The bytes already on disk are derived from the saved part numbers, the total
                // size and the part size in use.
                long alreadyDownloadedFileSize = PartRequestProcessorHelper.CalculateAlreadyProcessedFileSize(alreadyDownloadedParts, fileSize, downloadPartSize);

                // The remainder is the byte count this resumed download still has to fetch;
                // Download adds it to its statistics.
                return fileSize - alreadyDownloadedFileSize;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task<long> CalculateFileSizeInCloud(AzureAuthModel credentials, string pathToDownload, CancellationToken token)
        {
            // Listing with a single path yields either one item or an exception for a missing
            // blob.
            var items = await GetListOfFilesInCloudWithGivenFilePathsAsync(credentials, new List<string> { pathToDownload }, token);

            if (items != null && items.Any())
            {
                // Size is the ContentLength copied from the blob listing.
                return items.First().Size;
            }

            return 0;
        }

        private async Task Upload(AzureAuthModel credentials, List<UploadAdditionalParameters> uploadAdditionalParameters, CancellationToken token)
        {
            // The variable is reassigned for each file, so after the loop it refers to the
            // processor of the last file.
            AzureUploadPartRequestProcessor uploadPartsRequestProcessor = null;
            // One manager per call; it receives the clamped parallelFilesUpload count and the
            // tasks queued below.
            TaskExecutionManager taskExecutionManager = new TaskExecutionManager(logger, this.parallelFilesUpload);

            Stopwatch sw = new Stopwatch();
            // for statistics only
            long totalFilesSizeToUpload = 0;
            long currentFileSizeToUpload = 0;
            string jobId = string.Empty;

            try
            {
                sw.Start();

                foreach (var part in uploadAdditionalParameters)
                {
                    // Every element must be AzureUploadedPartsInfo; one element of another type
                    // aborts the call before ProcessTasks, so no queued upload starts.
                    var uploadPartInfo = part as AzureUploadedPartsInfo;
                    if (uploadPartInfo == null)
                    {
                        throw new Exception("Incorrect upload additional parameters type. " +
                        $"Expected: {typeof(AzureUploadedPartsInfo)}." +
                        "Actual: " + part?.GetType().Name);
                    }

                    // The size is read from the local file and used only for the statistics logged
                    // after the run.
                    currentFileSizeToUpload = FileHelper.GetFileSize(uploadPartInfo.FilePath);
                    // Only the last element's job id remains for the summary logs and error
                    // messages.
                    jobId = uploadPartInfo.JobMetaInfo;
                    // Each file gets its own processor, configured with the container, the default
                    // part size in bytes, the connection limit and the throttling timeout.
                    uploadPartsRequestProcessor = new AzureUploadPartRequestProcessor(
                        this.configuration,
                        logger,
                        credentials,
                        credentials.ContainerName,
                        this.partSize,
                        this.maxUploadSimultaneousNetConnections,
                        this.throttlingRetryTimeoutSec,
                        uploadPartInfo);

                    // Relays this file's progress through OnUploadProgressChanged.
                    uploadPartsRequestProcessor.Progress += this.MultipartUploadProgressHandler;

                    // Queued rather than started here; the manager runs the queued files when
                    // ProcessTasks is awaited.
                    taskExecutionManager.AddTask(
                        uploadPartsRequestProcessor.ProcessAsync,
                        uploadPartInfo.FilePath);

                    totalFilesSizeToUpload += currentFileSizeToUpload;
                }

                // All uploads run here under the shared token, and the call returns once the
                // manager has finished.
                await taskExecutionManager.ProcessTasks(token);

                sw.Stop();

                logger.LogInfo("UploadAsync:: Job id: " + jobId + ". Uploading finished.");
                logger.LogInfo($"MultipartUploader:: Job id: {jobId}. Time elapsed: {sw.Elapsed.TotalSeconds} sec"); //time in sec
                logger.LogInfo($"MultipartUploader::Files total size: {totalFilesSizeToUpload / 1024.0 / 1024.0:F2} MB");
                // Speed is skipped when cancellation was requested, since the elapsed time then
                // does not cover the full size.
                if (!token.IsCancellationRequested)
                {
                    // Example: 209,715,200 bytes in 40,000 ms gives 209,715,200 / 40.0 / 1024 /
                    // 1024 = 5.00 MB/sec.
                    logger.LogInfo($"MultipartUploader:: Job id: {jobId}. Upload speed: {(totalFilesSizeToUpload / (sw.ElapsedMilliseconds / 1000.0)) / 1024 / 1024:F2} MB/sec");
                }
            }
            catch (Exception ex)
            {
                // Logs with the job id and rethrows, so the caller still receives the failure.
                this.HandleException(ex, jobId);
            }
            finally
            {
                // Detaches the handler from the processor the variable refers to on every exit
                // path, whether normal or failed.
                if (uploadPartsRequestProcessor != null)
                {
                    uploadPartsRequestProcessor.Progress -= this.MultipartUploadProgressHandler;
                }
            }
        }

        private async Task Download(AzureAuthModel credentials, List<DownloadAdditionalParameters> downloadparametersList, CancellationToken token)
        {
            AzureDownloadPartRequestProcessor downloadPartRequestProcessor = null;
            long fileSize = 0;
            // The manager receives the clamped parallelFilesDownload count.
            TaskExecutionManager taskManager = new TaskExecutionManager(logger, this.parallelFilesDownload);
            Stopwatch sw = new Stopwatch();

            // for statistics only and error handles
            long totalDownloadedFileSize = 0;
            string pathToDownload = string.Empty;
            long currentDownloadpartSize = 0;
            string jobMetaInfo = string.Empty;
            try
            {
                sw.Start();

                foreach (DownloadAdditionalParameters downloadparameters in downloadparametersList)
                {
                    // A part size of 0 in the parameters falls back to the configured default,
                    // already in bytes.
                    currentDownloadpartSize = downloadparameters.PartSize == 0
                ? this.partSize
                : downloadparameters.PartSize;

                    long currentFileDownloadedByteSize = 0;

                    pathToDownload = downloadparameters.FilePath;
                    // The size lookup has its own retry loop, so transient listing failures wait
                    // and repeat without aborting the other files.
                    bool getFileSizeOperationFinishedSuccessfully = false;
                    int retryCount = 0;
                    do
                    {
                        try
                        {
                            // Throws AzureBlobNotExistException for a missing blob, which the
                            // retry handler rethrows immediately.
                            fileSize = await CalculateFileSizeInCloud(credentials, pathToDownload, token);
                            getFileSizeOperationFinishedSuccessfully = true;
                        }
                        catch (Exception ex)
                        {
                            // Waits throttlingRetryTimeoutSec between attempts and throws
                            // RetryCountExceededException once maxRetryCount failures are reached.
                            this.HandleExceptionWithRetryCount(ex, nameof(this.CalculateFileSizeInCloud), ref retryCount);
                        }
                    }
                    while (!getFileSizeOperationFinishedSuccessfully);

                    // in case of incremental download we restore PartsRequestProcessor from persisted snapshots
                    if (downloadparameters.DownloadedPartsNumbers.Any())
                    {
                        // The job id is recorded before the processor is built, so error logs name
                        // the file being prepared.
                        jobMetaInfo = downloadparameters.JobMetaInfo;

                        // This overload also receives the saved part numbers, so the processor can
                        // resume an interrupted download.
                        downloadPartRequestProcessor = new AzureDownloadPartRequestProcessor(
                            this.configuration,
                            logger,
                            credentials,
                            pathToDownload,
                            credentials.ContainerName,
                            currentDownloadpartSize,
                            this.maxDownloadSimultaneousNetConnections,
                            this.throttlingRetryTimeoutSec,
                            downloadparameters.JobMetaInfo,
                            downloadparameters.DownloadedPartsNumbers);

                        // Only the bytes still missing are counted toward the statistics for a
                        // resumed file.
                        currentFileDownloadedByteSize = await this.CalculateDownloadingSize(credentials, currentDownloadpartSize, pathToDownload, downloadparameters.DownloadedPartsNumbers, token);
                    }
                    else
                    {
                        // Fresh download: the processor is built without part numbers, and the
                        // whole file size is counted.
                        jobMetaInfo = downloadparameters.JobMetaInfo;
                        downloadPartRequestProcessor = new AzureDownloadPartRequestProcessor(
                            this.configuration,
                            logger,
                            credentials,
                            pathToDownload,
                            credentials.ContainerName,
                            currentDownloadpartSize,
                            this.maxDownloadSimultaneousNetConnections,
                            this.throttlingRetryTimeoutSec,
                            downloadparameters.JobMetaInfo);

                        currentFileDownloadedByteSize = fileSize;
                    }

                    // Relays this file's progress through OnDownloadProgressChanged.
                    downloadPartRequestProcessor.Progress += this.DownloadProgressHandler;

                    // Queued here and started only when ProcessTasks is awaited below.
                    taskManager.AddTask(
                        downloadPartRequestProcessor.ProcessAsync,
                        pathToDownload);

                    // Accumulates across files; the total feeds the downloaded-size and speed
                    // logs.
                    totalDownloadedFileSize += currentFileDownloadedByteSize;
                }

                // All queued downloads run here under the shared token.
                await taskManager.ProcessTasks(token);

                // The path and job id shown are those of the last file in the list.
                logger.LogInfo(".... DownloadAsync :: JobId: " + jobMetaInfo + ". File path: " + pathToDownload + ". Download finished.");
                sw.Stop();
                logger.LogInfo($"MultipartDownloader::  JobId: {jobMetaInfo}. Time elapsed:  {sw.Elapsed.TotalSeconds:F2} sec");

                logger.LogInfo($"MultipartDownloader::  JobId: {jobMetaInfo}. Downloaded size:  {totalDownloadedFileSize / 1024.0 / 1024.0:F2} MB");
                // Example: 104,857,600 bytes in 20,000 ms gives 104,857,600 / 20.0 / 1024 / 1024 =
                // 5.00 MB/sec.
                logger.LogInfo($"MultipartDownloader::  JobId: {jobMetaInfo}. Download speed: {(totalDownloadedFileSize / (sw.ElapsedMilliseconds / 1000.0)) / 1024 / 1024:F2} MB/sec");
            }
            catch (Exception ex)
            {
                // Logs with the job id and rethrows.
                this.HandleException(ex, jobMetaInfo);
            }
            finally
            {
                // Detaches the handler from the processor held by the variable, whether the run
                // finished or failed.
                if (downloadPartRequestProcessor != null)
                {
                    downloadPartRequestProcessor.Progress -= this.DownloadProgressHandler;
                }
            }
        }

        private string PrintStorageException(RequestFailedException storageException)
        {
            // Builds a multi-line text with the message, HTTP status, error code and, when
            // present, the inner exception's type and message.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(@"AzureStorageOperations. Message: " + storageException.Message);

            sb.AppendLine($"{nameof(AzureStorageOperations)}. RequestInformation:");
            sb.AppendLine($@"{nameof(AzureStorageOperations)}: RequestInformation: HTTP Status Code: {storageException.Status}");
            sb.AppendLine($@"{nameof(AzureStorageOperations)}: RequestInformation: ErrorCode: {storageException.ErrorCode}");
            // The inner exception line is written only when one exists.
            if (storageException.InnerException != null)
            {
                sb.AppendLine($"AzureOperations:   InnerException: Type: {storageException.InnerException.GetType().Name}, Message: {storageException.InnerException.Message}");
            }

            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Logs by exception kind and rethrows the same object. With a null exception nothing is
        /// logged or thrown, and the method simply returns.
        /// </summary>
        private void HandleException(Exception e, string jobId = null)
        {
            string jobIdMessage = string.Empty;

            // The job id is added to the log prefix only when it is non-empty.
            if (!string.IsNullOrEmpty(jobId))
            {
                jobIdMessage = @"Job id: " + jobId;
            }

            // catch storage exceptions
            if (e is RequestFailedException)
            {
                // Storage failures get the detailed status and error-code dump from
                // PrintStorageException.
                logger.LogError($"{nameof(AzureStorageOperations)}:: {jobIdMessage} RequestFailedException occured");
                logger.LogError(this.PrintStorageException(e as RequestFailedException));
                //The error parse is specific to certain containers and APIs and therefore we need to do it in parent methods
                throw e;
            }

            // Web errors log only their message before being rethrown.
            if (e is WebException)
            {
                logger.LogError($"{nameof(AzureStorageOperations)}:: {jobIdMessage} WebException occured");
                logger.LogError((e as WebException).Message);
                throw e;
            }

            // Any other non-null exception is logged with its type name and rethrown.
            if (e != null)
            {
                logger.LogError($"{nameof(AzureStorageOperations)}:: {jobIdMessage} {e.GetType().Name} occured");
                logger.LogError(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Creates the list of <see cref="AzureItemInfo"/> from <see cref="BlobItem"/> list.
        /// </summary>
        /// <param name="cloudBlockItem">Blob segment list</param>
        /// <param name="containerName">Azure container name</param>
        /// <returns><see cref="AzureItemInfo"/> list</returns>
        private List<AzureItemInfo> CreateAzureBlobBlockItemsFromBlobResultSegment(IEnumerable<BlobItem> cloudBlockItem, string containerName)
        {
            // Only blobs with a known type equal to Block are kept; the rest are left out of the
            // result.
            List<AzureItemInfo> azureReplicationItemsInfo = new List<AzureItemInfo>();
            foreach (var cloudItem in cloudBlockItem)
            {
                if (cloudItem.Properties.BlobType.HasValue)
                {
                    if (cloudItem.Properties.BlobType.Value == BlobType.Block)
                    {
                        // Size comes from ContentLength.Value, so each kept block blob must report
                        // a content length.
                        azureReplicationItemsInfo.Add(
                            new AzureItemInfo
                            {
                                KeyName = cloudItem.Name,
                                ContainerName = containerName,
                                Size = cloudItem.Properties.ContentLength.Value
                            });
                    }
                }
            }

            return azureReplicationItemsInfo;
        }

        /// <summary>
        /// AzureUploadProgress is passed as the upload event's argument type; with no subscribers
        /// nothing is raised.
        /// </summary>
        private void MultipartUploadProgressHandler(AzureUploadProgress uploadProgress)
        {
            this.OnUploadProgressChanged?.Invoke(uploadProgress);
        }

        /// <summary>
        /// Relays a processor's download progress to OnDownloadProgressChanged subscribers, if
        /// there are any.
        /// </summary>
        private void DownloadProgressHandler(AzureDownloadProgress downloadProgress)
        {
            this.OnDownloadProgressChanged?.Invoke(downloadProgress);
        }

        private async Task<List<BlobItem>> GetCloudBlockBlobsWithRetryCountOnException(AzureAuthModel azureCredentials, BrowsingParametersModel browseParameters, CancellationToken cancellationToken)
        {
            int retryCount = 0;
            var operationFinishedSuccessfully = false;
            List<BlobItem> blobItems = new List<BlobItem>();
            do
            {
                try
                {
                    // Cleared on every attempt, so items gathered before a failure are not
                    // duplicated by the retry.
                    blobItems.Clear();
                    // A new service and container client is created for each attempt.
                    BlobContainerClient containerReference =
                        AzureStorageHelper.CreateServiceClient(azureCredentials).GetBlobContainerClient(azureCredentials.ContainerName);

                    // A prefix takes precedence: when both Prefix and StartFromKey are set, only
                    // the prefix listing runs.
                    if (!string.IsNullOrEmpty(browseParameters.Prefix))
                    {
                        this.logger.LogInfo("Getting blobs by prefix: " + browseParameters.Prefix);

                        blobItems.AddRange(await GetListBlockBlobs(containerReference, browseParameters.Prefix, browseParameters.MaxNumberOfKeysInResponse, cancellationToken));
                    }
                    else if (!string.IsNullOrEmpty(browseParameters.StartFromKey))
                    {
                        // Paging from a key lists the whole container and slices it locally.
                        blobItems.AddRange(await GetListOfCloudBlockBlobsStartingFromFile(containerReference, browseParameters, cancellationToken));
                    }
                    else
                    {
                        // No filter; MaxNumberOfKeysInResponse of 0 returns every block blob in
                        // the container.
                        blobItems.AddRange(await GetListBlockBlobs(containerReference, null, browseParameters.MaxNumberOfKeysInResponse, cancellationToken));
                    }

                    operationFinishedSuccessfully = true;
                }
                catch (Exception ex)
                {
                    // Failures are reported under GetListOfFilesInCloudAsync's name whichever
                    // public method started the listing.
                    this.HandleExceptionWithRetryCount(ex, nameof(this.GetListOfFilesInCloudAsync), ref retryCount);
                }
            }
            while (!operationFinishedSuccessfully);
            return blobItems;
        }

        private async Task<List<BlobItem>> GetListOfCloudBlockBlobsStartingFromFile(BlobContainerClient container, BrowsingParametersModel browseParameters, CancellationToken cancellationToken)
        {
            List<BlobItem> result = new List<BlobItem>();
            List<BlobItem> blobItems = new List<BlobItem>();
            // The index just after the matched key, so the matched blob itself is left out of the
            // result.
            int startingIndex = 0; // represent an index of the key which should be the last one to exclude from the result
            int endingIndex = 0;
            try
            {
                // Query without Max Item Limit due to lack of cloud functionality
                // Here we list all items and filter them locally
                blobItems = (await GetListBlockBlobs(container, null, 0, cancellationToken))
                        .Where(s => s.Properties.LastModified.HasValue)
                        .ToList();
                // When no name matches, FirstOrDefault gives null, IndexOf returns -1, and adding
                // 1 yields 0.
                startingIndex = blobItems.IndexOf(blobItems.FirstOrDefault(s => s.Name == browseParameters.StartFromKey)) + 1; // since we start after the element then we need next one, hence + 1
                // A start key missing from the filtered list gives an empty result instead of an
                // exception.
                if (startingIndex == 0)
                {
                    return new List<BlobItem>();
                }

                // if there is a limitation then filter results
                if (browseParameters.MaxNumberOfKeysInResponse != 0)
                {
                    // With a limit, the slice stops at startingIndex plus the limit or at the list
                    // end, whichever comes first.
                    this.logger.LogInfo($"Getting blobs by range. Range count {browseParameters.MaxNumberOfKeysInResponse}. Start from key: {browseParameters.StartFromKey}");

                    // Example: 10 blobs with the key at index 3 give startingIndex 4. A limit of 5
                    // makes 10 - 4 = 6 > 5, so endingIndex is 9 and items 4 to 8 are returned. A
                    // limit of 8 returns items 4 to 9.
                    endingIndex = blobItems.Count - startingIndex > browseParameters.MaxNumberOfKeysInResponse
                    ? browseParameters.MaxNumberOfKeysInResponse + startingIndex
                    : blobItems.Count; // filter up to what is limit OR up to the last one
                }
                else
                {
                    // Without a limit, every blob after the key is returned.
                    endingIndex = blobItems.Count; // or filter till the end
                }

                // fill the list starting with the item next to the 'StartFromKey' item
                for (int i = startingIndex; i < endingIndex; i++)
                {
                    result.Add(blobItems[i]);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                throw;
            }
            finally
            {
                // Clears the local reference to the full listing on every exit path.
                blobItems = null; // free memory
            }

            return result;
        }

        private async Task<List<BlobItem>> GetListBlockBlobs(AsyncPageable<BlobItem> items, int maxNumberOfKeysInResponse)
        {
            List<BlobItem> blobItems = new List<BlobItem>();
            // AsyncPageable fetches pages lazily as the loop advances, so breaking early stops
            // further page requests.
            await foreach (BlobItem item in items)
            {
                // Items with no blob type, or a type other than Block, are skipped and do not
                // count toward the limit.
                if (item.Properties.BlobType.HasValue)
                {
                    if (item.Properties.BlobType.Value == BlobType.Block)
                    {
                        blobItems.Add(item);
                    }
                }

                // A limit of 0 means no cap. Otherwise the loop stops as soon as the kept count
                // equals the limit, so a limit of 1 returns at most one block blob.
                if (maxNumberOfKeysInResponse != 0 && blobItems.Count() == maxNumberOfKeysInResponse)
                {
                    break;
                }
            }

            return blobItems;
        }

        private async Task<List<BlobItem>> GetListBlockBlobs(BlobContainerClient container, string prefix, int maxNumberOfKeysInResponse, CancellationToken cancellationToken)
        {
            // A null prefix lists the whole container; the cancellation token is handed to the SDK
            // enumeration.
            AsyncPageable<BlobItem> items = container.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, cancellationToken);
            return await GetListBlockBlobs(items, maxNumberOfKeysInResponse);
        }

        private void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount)
        {
            // The innermost exception supplies the message for the logs and for
            // RetryCountExceededException.
            var innerExceptionOrSelfException = e.GetInnerMostExceptionOrSelf();
            // Connection-lost errors are logged with their native code and then fall through to
            // the ordinary retry counting below.
            if (e.DetectConnectionLostException())
            {
                int errorCode = e.GetNativeErrorCode();
                logger.LogError($@"{nameof(AzureStorageOperations)}::{methodName}:: " + $@"Error message: {innerExceptionOrSelfException.Message}. Native error code: {errorCode}");
            }
            else if (e is AzureContainerNotFound
              || e is AzureBlobNotExistException
              || innerExceptionOrSelfException is AzureContainerNotFound
              || innerExceptionOrSelfException is AzureBlobNotExistException)
            {
                // A missing container or blob, whether outer or innermost, is rethrown without
                // using a retry, which ends the caller's loop at once.
                logger.LogError($@"{nameof(AzureStorageOperations)}::{methodName}" + ": Azure container or blob was not found");
                throw e;
            }

            // The pre-increment counts this failure. With maxRetryCount 3, failures one and two
            // wait and retry and the third throws, so at most three attempts are made.
            this.logger.LogError($"Retry count: {++retryCount}");
            // A maxRetryCount of 1 or less makes the very first failure throw.
            if (retryCount >= maxRetryCount)
            {
                string exceptionMessage = $@"Retry count exceeded {maxRetryCount}. Error message: {innerExceptionOrSelfException.Message}";
                this.logger.LogError(exceptionMessage);
                // Carries the innermost exception as its inner exception, so callers can still
                // read the root cause.
                throw new RetryCountExceededException(exceptionMessage, innerExceptionOrSelfException);
            }

            logger.LogError($@"{nameof(AzureStorageOperations)}::{methodName}" + ":: Error message: " + innerExceptionOrSelfException.Message);

            /* http://blogs.msdn.com/b/windowsazurestorage/archive/2010/06/25/windows-azure-storage-client-library-2-0-retries-part-1.aspx
               this decision based on Throttling section
           */
            logger.LogWarning($"Retrying::throttling for {this.throttlingRetryTimeoutSec} seconds...  ");
            // Waits synchronously with Thread.Sleep, then returns normally so the caller's
            // do-while repeats the operation.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(this.throttlingRetryTimeoutSec));
        }

        private AccessTier ConvertAzureStandartBlobTierModel(AzureStandartBlobTierModel azureStandartBlobTierModel)
        {
            // Ids 1 to 3 map to Hot, Cool and Archive in that order; 0 and any unknown id both
            // give default(AccessTier).
            switch (azureStandartBlobTierModel.StandartBlobTierId)
            {
                case 0:
                    return default(AccessTier);
                case 1:
                    return AccessTier.Hot;
                case 2:
                    return AccessTier.Cool;
                case 3:
                    return AccessTier.Archive;
                default:
                    return default(AccessTier);
            }
        }

        private void SetParrallelFilesCountProcessing(int puf, int pdf)
        {
            // Upload and download counts are clamped the same way: values at or below 0 become 1,
            // values above 100 become 100, and values in between are kept.
            if (puf <= 0)
            {
                this.parallelFilesUpload = 1;
            }
            else if (puf > 100)
            {
                this.parallelFilesUpload = 100;
            }
            else
            {
                this.parallelFilesUpload = puf;
            }

            if (pdf <= 0)
            {
                this.parallelFilesDownload = 1;
            }
            else if (pdf > 100)
            {
                this.parallelFilesDownload = 100;
            }
            else
            {
                this.parallelFilesDownload = pdf;
            }
        }
        #endregion
    }
}
