using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.S3Compatible.Base
{
    /// <summary>
    /// The type parameters bind one provider's credential, upload-parameter, progress and
    /// listing-item types together. TCloudReplicationItemInfo needs new() because this class builds
    /// one for each listed object and for each matched local path.
    /// </summary>
    public abstract class S3Operations<TAuthModel, TUploadAdditionalParameters, TUploadProgress, TDownloadProgress, TCloudReplicationItemInfo> :
        IS3Operations
        where TAuthModel : S3AuthModelBase
        where TUploadAdditionalParameters : S3UploadAdditionalParameters
        where TUploadProgress : S3UploadProgress, new()
        where TDownloadProgress : S3DownloadProgress, new()
        where TCloudReplicationItemInfo : S3CloudReplicationItemInfo, new()
    {
        protected ILog log;

        /// <summary>
        /// Operations build clients from this strategy as they need them instead of keeping one
        /// shared client, so each call can use the credentials it was given.
        /// </summary>
        protected IS3ClientStrategy clientCreator;

        /// <summary>
        /// Used as the download part size when a file's parameters give PartSize 0, passed to
        /// upload part processors and transfer-utility uploaders, and written to the download
        /// failure log.
        /// </summary>
        protected long minimumPartSize;
        /// <summary>
        /// Overwritten by both upload progress handlers with the most recently reported chunk size;
        /// nothing else in this class reads it.
        /// </summary>
        protected long partSize;
        /// <summary>
        /// AllItemsRestoredAsync stops retrying after this many failed passes; the value is also
        /// handed to transfer-utility uploaders.
        /// </summary>
        protected int maxRetryCount;
        /// <summary>
        /// Connection limits passed unchanged into the upload and download part-processor
        /// factories.
        /// </summary>
        protected int maxUploadSimultaneousNetConnections;
        protected int maxDownloadSimultaneousNetConnections;
        /// <summary>
        /// Seconds AllItemsRestoredAsync blocks between retry passes; also passed to part
        /// processors.
        /// </summary>
        protected int throttlingRetryTimeoutSec;
        /// <summary>
        /// Capacity given to the TaskExecutionManager that runs queued upload or download tasks,
        /// bounding how many files transfer at once.
        /// </summary>
        protected int parallelFilesUpload;
        protected int parallelFilesDownload;

        /// <summary>
        /// Number of days requested when CheckIfReadyForRestoreAsync issues a restore for an
        /// archived object.
        /// </summary>
        protected int fileRestoreStayInS3Days;

        /// <summary>
        /// Assigned only by the three-argument constructor; with the two-argument constructor it
        /// stays null when passed to the part-processor factories.
        /// </summary>
        protected IConfiguration configuration;

        public abstract Task ConfigureArchivingToGlacier(TAuthModel credentials, int transferToGlacierRetention, int cleanUpIncompleteUploadsRetention);

        protected S3Operations(ILog log, IConfiguration configuration, IS3ClientStrategy clientCreator)
        {
            this.configuration = configuration;
            this.log = log;
            this.clientCreator = clientCreator;
        }

        /// <summary>
        /// Leaves configuration unassigned, so part processors created later receive null for it.
        /// </summary>
        protected S3Operations(ILog log, IS3ClientStrategy clientCreator)
        {
            this.log = log;
            this.clientCreator = clientCreator;
        }

        /// <summary>
        /// Every retry loop in this class calls this from its catch block and then loops again, so
        /// an implementation ends the retrying only by throwing; retryCount is passed by ref so the
        /// count survives between attempts.
        /// </summary>
        protected abstract void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount, CancellationToken token);

        /// <summary>
        /// Its result is stored as ItemLocation on each item that GetListOfObjectsInBucketByRequest
        /// builds.
        /// </summary>
        protected abstract object GetStorageType(S3Object item);

        /// <summary>
        /// Separated to make possible retry upload with wrapped interface.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="credentials"></param>
        /// <param name="filePath"></param>
        protected abstract Exception HandleUploadExceptionAndThrow(Exception e, TAuthModel credentials, string filePath);

        /// <summary>
        /// Get implementation of provider specific part uploader
        /// </summary>
        protected abstract S3UploadPartsRequestProcessor<TAuthModel, TUploadProgress> GetUploadPartRequestProcessor(
            IConfiguration configuration, 
            TAuthModel credentials, 
            ILog log,
            long minimumPartSize, 
            int maxUploadSimultaneousNetConnections,
            int throttlingRetryTimeoutSec,
            TUploadAdditionalParameters uploadparameters);

        /// <summary>
        /// Called in AllItemsRestoredAsync's catch block before the cancellation check and the
        /// retry counting, so an implementation that throws here ends the restore check with no
        /// further retries.
        /// </summary>
        protected abstract void HandleBucketAndBucketKeysNotFoundExceptions(Exception e, string functionName);

        /// <summary>
        /// Used only for files whose local size is zero; the bucket name is passed in the parameter
        /// named credentials.
        /// </summary>
        protected abstract S3TransferUtilityUploader<TUploadProgress> GetTransferUtilityUploader(
            ILog log,
            IAmazonS3 s3Client,
            string credentials,
            long minimumPartSize,
            int maxRetryCount,
            int throttlingRetryTimeoutSec,
            UploadAdditionalParameters uploadParameters);

        #region Validators
        /// <summary>
        /// DeleteSnapshotFromCloud calls this once before deleting anything, so a failure aborts
        /// the whole deletion.
        /// </summary>
        protected abstract Task ValidateBucketExistAsync(IAmazonS3 s3Client, string bucketName, CancellationToken cancellationToken);

        /// <summary>
        /// In DeleteSnapshotFromCloud, any exception from this, other than
        /// NoInternetConnectionException, marks the key as missing and that key is skipped.
        /// </summary>
        protected abstract Task ValidateKeyExistAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken);
        #endregion

        /// <summary>
        /// Called by GetFileFromCloudAndThrow; if the implementation returns without throwing, that
        /// method returns null.
        /// </summary>
        protected abstract void HandleAmazonS3Exception(AmazonS3Exception e);

        /// <summary>
        /// Runs after the failure has been logged and before the original exception is rethrown, so
        /// throwing here replaces what the caller of Download receives.
        /// </summary>
        protected abstract void HandleDownloadExceptions(Exception e);

        /// <summary>
        /// Used for non-empty downloads; existingParts carries the part numbers already fetched so
        /// a resumed download can skip them.
        /// </summary>
        protected abstract S3DownloadPartRequestProcessor<TDownloadProgress, TAuthModel> GetDownloadPartRequestProcessor(IConfiguration configuration, TAuthModel credentials, ILog log, string pathToDownload,
            long downloadPartSize,
            int maxDownloadSimultaneousNetConnections, int throttlingRetryTimeoutSec, List<int> existingParts, string jobMetaInfo);

        /// <summary>
        /// Used only for objects whose size in the cloud is zero.
        /// </summary>
        protected abstract S3TransferUtilityDownloader<TDownloadProgress> GetTransferUtilityDownloader(ILog log, IAmazonS3 s3Client, string bucket, string pathToDownload, long fileSize, string jobMetaInfo);

        #region Events
        /// <summary>
        /// Raised from the progress handlers below, on whatever thread the worker reports progress
        /// from.
        /// </summary>
        public event Action<ReplicationItemUploadEventArgs> OnUploadProgressChanged;
        public event Action<ReplicationItemDownloadEventArgs> OnDownloadProgressChanged;
        #endregion

        #region Upload
        public async Task<List<MultipartUpload>> GetListOfMultipartUploadsAsync(AuthModelBase credentials, CancellationToken cancellationToken)
        {
            // The cast sits outside the try, so a credentials object of the wrong type throws
            // InvalidCastException without the error log below.
            var s3Credentials = (TAuthModel)credentials;
            try
            {
                return await GetListOfMultipleUploadsWithRetryCountOnExceptionAsync(s3Credentials, cancellationToken);
            }
            catch (Exception e)
            {
                log.LogError("Error while getting list of multiple uploads. BucketName: " +
                    $"{s3Credentials?.Bucket}. Message: {e.Message}");
                throw;
            }
        }

        /// <inheritdoc/>
        public virtual async Task<bool> AllItemsRestoredAsync(IEnumerable<ItemRestoredToS3Model> itemRestoredToS3Models)
        {
            // Returns true only when every item has finished restoring. Any exception restarts the
            // pass from the first item, and retryCount is shared by all items rather than reset
            // for each one.
            log.LogInfo("Checking if all items available for download...");
            var result = true;
            var operationCompletedSuccessfully = false;
            IAmazonS3 s3Client = null;
            var retryCount = 0;
            string filePath = string.Empty;

            do
            {
                try
                {
                    foreach (var itemRestoredToS3Model in itemRestoredToS3Models)
                    {
                        filePath = itemRestoredToS3Model.FilePath;
                        log.LogInfo($"Validate file name and bucket for item: {filePath}");
                        // Each item has its own AuthenticationSettings, so the client from the
                        // previous item is disposed before a client for this item is created.
                        s3Client?.Dispose();
                        s3Client = clientCreator.CreateS3Client(itemRestoredToS3Model.AuthenticationSettings);

                        try
                        {
                            // Only the file name is used as the key; for example, a FilePath of
                            // "D:\jobs\a.bak" is checked as key "a.bak".
                            await S3ValidationHelper.ValidateKeyNameAndBucketAsync(s3Client, itemRestoredToS3Model.AuthenticationSettings.Bucket, Path.GetFileName(itemRestoredToS3Model.FilePath), itemRestoredToS3Model.CancellationToken);
                        }
                        catch (Amazon.Runtime.Internal.HttpErrorResponseException e)
                        {
                            // Logs the status code and, when there is one, the response body, then
                            // rethrows so the outer catch counts a retry.
                            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                            log.LogError($"{nameof(AllItemsRestoredAsync)}. ExceptionType: {typeof(Amazon.Runtime.Internal.HttpErrorResponseException)}. " +
                                $"File path: {filePath}. Error: {e.Message}. " +
                                $"Status code: {e.Response?.StatusCode}. " +
                                $"Inner most exception: {innerMostException.Message}");
                            if (e.Response?.ResponseBody != null)
                            {
                                // Reading the body has its own try so that a failure while reading
                                // it is only logged and the original exception is still the one
                                // rethrown.
                                try
                                {
                                    using (var responseStream = e.Response.ResponseBody.OpenResponse())
                                    using (var streamReader = new StreamReader(responseStream))
                                    {
                                        var responseMessage = streamReader?.ReadToEnd();
                                        if (!string.IsNullOrEmpty(responseMessage))
                                        {
                                            log.LogError($"{nameof(AllItemsRestoredAsync)}. ExceptionType: {typeof(Amazon.Runtime.Internal.HttpErrorResponseException)}. " +
                                                $"File path: {filePath}. Response body message: {responseMessage}");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.LogError(ex.Message);
                                }
                            }
                            throw;
                        }
                        catch (Exception e)
                        {
                            log.LogError(e.Message);
                            throw;
                        }

                        // Runs only after validation succeeds, and it may send a restore request
                        // for an archived object as a side effect.
                        var isItemRestoreCompleted = await CheckIfReadyForRestoreAsync(itemRestoredToS3Model.AuthenticationSettings, itemRestoredToS3Model.FilePath, fileRestoreStayInS3Days, itemRestoredToS3Model.CancellationToken);
                        if (isItemRestoreCompleted)
                        {
                            log.LogInfo($"item {filePath} restore status: {isItemRestoreCompleted}");
                        }
                        else
                        {
                            log.LogWarning($"item {filePath} restore status: {isItemRestoreCompleted}");
                        }
                        // Once any item reports false the result stays false, but the loop still
                        // visits the remaining items so each one gets its own check and restore
                        // request.
                        result &= isItemRestoreCompleted;
                    }

                    operationCompletedSuccessfully = true;
                }
                catch (Exception exception)
                {
                    var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(exception);
                    log.LogError($"{nameof(AllItemsRestoredAsync)}. File path: {filePath}. Error: {exception.Message}");
                    if (exception.InnerException != null)
                    {
                        log.LogError(exception.InnerException.Message);
                    }
                    HandleBucketAndBucketKeysNotFoundExceptions(exception, nameof(AllItemsRestoredAsync));

                    // A cancelled task ends the method at once, with no retry counting and no
                    // sleep.
                    if (exception is TaskCanceledException)//process is in the cancellation state
                    {
                        log.LogError($"{nameof(AllItemsRestoredAsync)}. File path: {filePath}. Error type: {exception.GetType().Name}");
                        throw;
                    }

                    // The counter is incremented before the comparison; with maxRetryCount 3, the
                    // first two failures each sleep and retry, and the third throws
                    // RetryCountExceededException.
                    log.LogError($"Retry count: {++retryCount}");
                    if (retryCount >= maxRetryCount)
                    {
                        var errorMessage = $"Retry count exceeded {maxRetryCount}. " +
                                                $"File path: {filePath}. " +
                                                $"Error message: {innerMostException.Message}";
                        log.LogError(errorMessage);
                        throw new RetryCountExceededException(errorMessage);
                    }

                    // Blocks the current thread for throttlingRetryTimeoutSec seconds before the
                    // next pass.
                    Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                    continue;
                }
                finally
                {
                    // Runs after every pass, successful or not, releasing the last client created
                    // in that pass.
                    s3Client?.Dispose();
                }
            }
            while (!operationCompletedSuccessfully);

            return result;
        }

        /// <inheritdoc/>
        public async Task UploadAsync(
            AuthModelBase credentials,
            List<UploadAdditionalParameters> additionalParameters,
            CancellationToken cancellationToken)
        {
            try
            {
                // The cast throws InvalidCastException when the credentials are not the provider's
                // TAuthModel.
                await Upload((TAuthModel)credentials, additionalParameters, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task ContinueUploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadParameters, CancellationToken token)
        {
            try
            {
                // Uses the same Upload path as UploadAsync; whether a file resumes is decided by
                // the UploadId in its parameters.
                await Upload((TAuthModel)credentials, uploadParameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Download
        public async Task ContinueDownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadParameters, CancellationToken token)
        {
            try
            {
                // Uses the same Download path as DownloadAsync; resumption comes from
                // DownloadedPartsNumbers in each parameter set.
                await Download((TAuthModel)credentials, downloadParameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task DownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadParameters, CancellationToken token)
        {
            try
            {
                await Download((TAuthModel)credentials, downloadParameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Browse
        public virtual async Task<BaseCloudReplicationItemInfo> GetFileInCloudAsync(AuthModelBase credentials, string itemName, CancellationToken token)
        {
            // Lists at most one key that starts with itemName. Because keys are listed in sorted
            // order, an exact key "a.bak" comes back before "a.bak.old", but if "a.bak" is absent,
            // "a.bak.old" is returned instead.
            var browsingParameters = new BrowsingParametersModel
            {
                Prefix = itemName,
                MaxNumberOfKeysInResponse = 1
            };

            var items = await GetListOfFilesInCloudAsync(credentials, browsingParameters, token);

            // Null when no key starts with the given name.
            return items.FirstOrDefault();
        }

        public virtual async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudAsync(AuthModelBase credentialsBase, BrowsingParametersModel browsingParameters, CancellationToken token)
        {
            // The cast is outside the try, so a wrong credential type is not logged here.
            var credentials = (TAuthModel)credentialsBase;
            try
            {
                return await GetListOfFilesInBucketWithRetryCountOnExceptionAsync(credentials, browsingParameters, token);
            }
            catch (Exception e)
            {
                log.LogError("Error while getting files in the Bucket. BucketName: " +
                    $"{credentials.Bucket}. Message: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Note: results of this function can be used to check both, existense of file or folder, in cloud storage bucket
        /// </summary>
        /// <param name="filePaths">local files or folders paths</param>
        /// <returns>List of cloud storage items, which match the input local paths</returns>
        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudWithGivenFilePathsAsync(AuthModelBase authModelBase, IEnumerable<string> filePaths, CancellationToken cancellationToken)
        {
            try
            {
                var items = new List<BaseCloudReplicationItemInfo>();

                // Rejects credentials of the wrong type before the cast on the next line runs.
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<TAuthModel>(authModelBase);

                var s3Credentials = (TAuthModel)authModelBase;

                foreach (var filePath in filePaths)
                {
                    FileHelper.ValidateDirectory(filePath);

                    // The local file name is used as the key to look up, so local paths with the
                    // same file name map to the same cloud object.
                    var fileName = FileHelper.GetFileName(filePath);

                    // Throws when no matching key exists, so a single missing path fails the whole
                    // call and no partial list is returned.
                    var s3File = await GetFileFromCloudAndThrow(s3Credentials, fileName, cancellationToken);

                    log.LogInfo($"{nameof(GetListOfFilesInCloudWithGivenFilePathsAsync)} :: File '{s3File.KeyName}' was found in bucket." +
                    $"{$"File size: {s3File.Size}"}");

                    // FilePath keeps the caller's local path, while KeyName and Size come from the
                    // object found in the cloud.
                    items.Add(new TCloudReplicationItemInfo()
                    {
                        FilePath = filePath,
                        KeyName = s3File.KeyName,
                        Size = s3File.Size,
                    });
                }

                return items;
            }
            catch (Exception exception)
            {
                log.LogError(exception.Message);
                throw;
            }
        }
        #endregion

        #region Delete
        public virtual async Task DeleteSnapshotFromCloud(AuthModelBase credentials, List<string> files)
        {
            // Every call here runs with CancellationToken.None, so a deletion cannot be cancelled
            // once it has started.
            var ct = CancellationToken.None;

            IAmazonS3 s3Client = null;
            var s3Credentials = (TAuthModel)credentials;
            try
            {
                s3Client = clientCreator.CreateS3Client(s3Credentials);
                // Keys are the file names of the given paths, matching how uploads name objects in
                // this class.
                var keysList = files.Select(Path.GetFileName).ToList();

                await ValidateBucketExistAsync(s3Client, s3Credentials.Bucket, ct);

                foreach (var key in keysList)
                {
                    // A key that fails validation is only logged and skipped, so deletion goes on
                    // with the rest of the list.
                    var keyValidationResult = true;
                    try
                    {
                        await ValidateKeyExistAsync(s3Client, s3Credentials.Bucket, key, ct);
                    }
                    // Handle NoInternetConnectionException separatly to not enter inside of try/catch recursively 
                    // when checking internet connecton if there is no internet connection
                    catch (NoInternetConnectionException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        keyValidationResult = false;
                    }
                    if (keyValidationResult)
                    {
                        var deleteObjectRequest = new DeleteObjectRequest()
                        {
                            BucketName = s3Credentials.Bucket,
                            Key = key
                        };

                        // Deletions are sent one by one; if a later one fails, the earlier ones
                        // have already taken effect.
                        await s3Client.DeleteObjectAsync(deleteObjectRequest, ct);
                        log.LogInfo($"File '{key}' was deleted from bucket '{s3Credentials.Bucket}' successfully");
                    }
                    else
                    {
                        log.LogError($"Deletion of file '{key}' was skipped, file was not found in bucket {s3Credentials.Bucket}");
                    }
                }
            }
            catch (Exception e)
            {
                log.LogError($"Deletion of items from bucket '{s3Credentials.Bucket}' failed.");

                // AmazonS3Exception gets its ErrorCode logged in addition to its messages; other
                // exceptions log only their message and inner message.
                if (e is AmazonS3Exception s3Exception)
                {
                    log.LogError($"AmazonS3Exception Message: {s3Exception.Message}");
                    if (s3Exception.InnerException != null)
                    {
                        log.LogError($"AmazonS3 InnerException message: {s3Exception.InnerException.Message}");
                    }
                    log.LogError($"Error code: {s3Exception.ErrorCode}");
                }
                else
                {
                    log.LogError($"Error message: {e.Message}");
                    if (e.InnerException != null)
                    {
                        log.LogError($"Inner Exception message: {e.InnerException.Message}");
                    }
                }
                throw;
            }
            finally
            {
                s3Client?.Dispose();
            }
        } 
        #endregion

        protected virtual async Task<BaseCloudReplicationItemInfo> GetFileFromCloudAndThrow(TAuthModel credentials, string fileName, CancellationToken cancellationToken)
        {
            BaseCloudReplicationItemInfo s3File = null;
            try
            {
                // Uses the prefix lookup, so the item found can have a longer key than fileName.
                s3File = await GetFileInCloudAsync(credentials, fileName, cancellationToken);

                if (s3File is null)
                {
                    // This exception is not an AmazonS3Exception, so the catch below does not
                    // intercept it and it reaches the caller.
                    throw new S3BucketKeyNotFoundException($"File with key '{fileName}' wasn't found in bucket '{credentials.Bucket}'.");
                }
            }
            catch (AmazonS3Exception e)
            {
                // If the handler returns without throwing, s3File is still null and null is
                // returned.
                HandleAmazonS3Exception(e);
            }
            return s3File;
        }

        #region Private methods
        private async Task Download(
            TAuthModel credentials,
            List<DownloadAdditionalParameters> downloadParametersList,
            CancellationToken token)
        {
            IAmazonS3 s3Client = null;
            S3TransferUtilityDownloader<TDownloadProgress> transferUtilityDownloader = null;
            S3DownloadPartRequestProcessor<TDownloadProgress, TAuthModel> downloadPartRequestProcessor = null;
            // Tasks are only queued inside the loop; nothing starts downloading until ProcessTasks
            // runs after every file has been prepared.
            var taskManager = new TaskExecutionManager(log, parallelFilesDownload);
            var sw = new Stopwatch();
            long totalDownloadedFileSize = 0;

            string pathToDownload = string.Empty;
            string jobInfo = string.Empty;

            try
            {
                sw.Start();
                foreach (var downloadParameters in downloadParametersList)
                {
                    // For example, PartSize 0 falls back to minimumPartSize, while PartSize
                    // 8388608 is used as given.
                    var currentDownloadPartSize = downloadParameters.PartSize == 0 ?
                        minimumPartSize : downloadParameters.PartSize;
                    pathToDownload = downloadParameters.FilePath;
                    jobInfo = downloadParameters.JobMetaInfo;

                    // Clients are not disposed inside the loop, because queued transfer-utility
                    // downloads keep using the client they were given when ProcessTasks runs
                    // later.
                    s3Client = clientCreator.CreateS3Client(credentials);
                    //Validation
                    var keyName = Path.GetFileName(pathToDownload);

                    //check if file or bucket exists
                    var getFileSizeOperationFinishedSuccessfully = false;
                    long fileSize = 0;
                    var retryCount = 0;
                    // The size lookup repeats until it succeeds; the only way out on failure is
                    // for HandleExceptionWithRetryCount to throw.
                    do
                    {
                        try
                        {
                            fileSize = await S3ValidationHelper.GetFileSizeFromCloudAsync(s3Client, credentials.Bucket, keyName, token);
                            getFileSizeOperationFinishedSuccessfully = true;
                        }
                        catch (Exception e)
                        {
                            HandleExceptionWithRetryCount(e, nameof(S3ValidationHelper.GetFileSizeFromCloudAsync), ref retryCount, token);
                        }
                    } while (!getFileSizeOperationFinishedSuccessfully);

                    // Log current ServiceURL if it's configured
                    if (!string.IsNullOrEmpty(credentials.ServiceUrl))
                    {
                        log.LogInfo($"ServiceURL: {credentials.ServiceUrl}");
                    }

                    // Zero-byte objects go through the transfer-utility downloader instead of
                    // splitting into parts, and they add nothing to the byte total.
                    if (fileSize == 0)
                    {
                        transferUtilityDownloader = GetTransferUtilityDownloader(log, s3Client, credentials.Bucket, pathToDownload, fileSize, downloadParameters.JobMetaInfo);
                        transferUtilityDownloader.OnProgressChangedProgress += TransferUtilityDownloadProgressHandler;
                        taskManager.AddTask(transferUtilityDownloader.DownloadHighLevelAsync, downloadParameters.FilePath);
                        totalDownloadedFileSize += fileSize;
                    }
                    else
                    {
                        // Each non-empty file gets its own processor, which receives the already
                        // downloaded part numbers so it can continue a partial download.
                        downloadPartRequestProcessor = GetDownloadPartRequestProcessor(configuration, credentials, log, pathToDownload, currentDownloadPartSize,
                            maxDownloadSimultaneousNetConnections, throttlingRetryTimeoutSec, downloadParameters.DownloadedPartsNumbers, downloadParameters.JobMetaInfo);

                        var alreadyDownloadedFileSize = PartRequestProcessorHelper.CalculateAlreadyProcessedFileSize(downloadParameters.DownloadedPartsNumbers, fileSize, currentDownloadPartSize);
                        // Only bytes still to fetch are added, so the size and speed logged at the
                        // end cover this run's work, not whole files.
                        totalDownloadedFileSize += fileSize - alreadyDownloadedFileSize;

                        log.LogInfo($"{nameof(DownloadAsync)} :: Job id: {jobInfo}. File path: {pathToDownload}. Download started.");

                        // The handler is attached before the task is queued, so no progress
                        // reported during ProcessTasks is missed.
                        downloadPartRequestProcessor.Progress += DownloadProgressHandler;
                        taskManager.AddTask(downloadPartRequestProcessor.ProcessAsync, downloadParameters.FilePath);
                    }
                }

                //parallel downloads if any
                await taskManager.ProcessTasks(token);

                // pathToDownload and jobInfo hold the values of the last file in the list, so
                // these summary lines name only that file.
                log.LogInfo($".... {nameof(DownloadAsync)} :: Job id: {jobInfo}. File path: {pathToDownload}.  Download finished.");

                sw.Stop();
                log.LogInfo($"MultipartDownloader:: Job id: {jobInfo}. File path: {pathToDownload}. Time elapsed: " +
                    $" {sw.Elapsed.TotalSeconds:F2} sec");
                log.LogInfo($"MultipartDownloader:: Job id: {jobInfo}. File path: {pathToDownload}. Downloaded size: " +
                    $" {(totalDownloadedFileSize / 1024.0 / 1024.0):F2} MB");
                // This is double division, so for example 104857600 bytes over 20000 ms logs 5.00
                // MB/sec, and an elapsed time of zero yields Infinity or NaN rather than an
                // exception.
                log.LogInfo($"MultipartDownloader:: Job id: {jobInfo}. File path: {pathToDownload}. " +
                    $"Download speed: {(totalDownloadedFileSize / (sw.ElapsedMilliseconds / 1000.0) / 1024 / 1024):F2} MB/sec");

                // Log current ServiceURL if it's configured
                if (!string.IsNullOrEmpty(credentials.ServiceUrl))
                {
                    log.LogInfo($"ServiceURL: {credentials.ServiceUrl}");
                }
            }
            catch (Exception e)
            {
                var message = new StringBuilder();
                message.Append($"Bucket: {credentials.Bucket}. ");
                message.Append($"Download path: {pathToDownload}. ");
                message.Append($"Part size: {minimumPartSize}. ");
                message.Append($"Download method failed. Job id: {jobInfo}. File path: {pathToDownload}.  Error message: {e.Message}");
                log.LogError(message.ToString());

                // If this returns without throwing, the original exception is rethrown with its
                // stack trace kept.
                HandleDownloadExceptions(e);
                throw;
            }
            finally
            {
                // Detaches the handlers from the downloader and processor instances still held in
                // these variables.
                if (transferUtilityDownloader != null)
                {
                    transferUtilityDownloader.OnProgressChangedProgress -= TransferUtilityDownloadProgressHandler;
                }
                if (downloadPartRequestProcessor != null)
                {
                    downloadPartRequestProcessor.Progress -= DownloadProgressHandler;
                }

                s3Client?.Dispose();
            }
        }

        private async Task Upload(
            TAuthModel credentials,
            List<UploadAdditionalParameters> uploadParameters,
            CancellationToken cancellationToken)
        {
            IAmazonS3 s3Client = null;
            S3TransferUtilityUploader<TUploadProgress> transferUtilityUploader = null;
            S3UploadPartsRequestProcessor<TAuthModel, TUploadProgress> uploadPartsRequestProcessor = null;
            // As with Download, files are only queued in the loop and transferred together once
            // ProcessTasks runs.
            var taskManager = new TaskExecutionManager(log, parallelFilesUpload);
            var sw = new Stopwatch();
            long totalFilesSizeToUpload = 0;

            var jobInfo = string.Empty;
            var filePath = string.Empty;

            try
            {
                sw.Start();
                foreach (var parameters in uploadParameters)
                {
                    filePath = parameters.FilePath;
                    jobInfo = parameters.JobMetaInfo;
                    // A parameter of the wrong subtype stops the whole batch here, before
                    // ProcessTasks, so files queued earlier in the loop are never uploaded.
                    var uploadedFileAdditionalParameters = parameters as TUploadAdditionalParameters;
                    if (uploadedFileAdditionalParameters is null)
                    {
                        throw new Exception(
                            $"Incorrect upload additional parameters type. " +
                            $"Expected: {typeof(TUploadAdditionalParameters)}." +
                            $"Actual: {parameters.GetType().Name}");
                    }

                    try
                    {
                        s3Client = clientCreator.CreateS3Client(credentials);
                        // The size is read from the local file and decides which upload path the
                        // file takes.
                        var fileSize = FileHelper.GetFileSize(uploadedFileAdditionalParameters.FilePath);

                        // Log current ServiceURL if it's configured
                        if (!string.IsNullOrEmpty(credentials.ServiceUrl))
                        {
                            log.LogInfo($"ServiceURL: {credentials.ServiceUrl}");
                        }

                        // Empty files use the transfer-utility uploader instead of a multipart
                        // upload.
                        if (fileSize == 0)
                        {
                            transferUtilityUploader = GetTransferUtilityUploader(log, s3Client, credentials.Bucket, minimumPartSize,
                                maxRetryCount, throttlingRetryTimeoutSec, uploadedFileAdditionalParameters);

                            transferUtilityUploader.OnProgressChanged += TransferUtilityUploadProgressHandler;
                            taskManager.AddTask(transferUtilityUploader.UploadWithTransferUtilityAsync, uploadedFileAdditionalParameters.FilePath);
                        }
                        else
                        {
                            uploadPartsRequestProcessor = GetUploadPartRequestProcessor(configuration, credentials, log, minimumPartSize,
                                maxUploadSimultaneousNetConnections, throttlingRetryTimeoutSec, uploadedFileAdditionalParameters);

                            // A non-empty UploadId means a previous multipart upload exists, so
                            // its finished parts are read from the cloud and subtracted from the
                            // bytes still to send.
                            if (!string.IsNullOrEmpty(uploadedFileAdditionalParameters.UploadId))
                            {
                                var fileName = FileHelper.GetFileName(uploadedFileAdditionalParameters.FilePath);

                                var uploadedParts = await PartRequestProcessorHelper.GetAlreadyUploadedParts(
                                        clientCreator, credentials, uploadedFileAdditionalParameters.UploadId, fileName, cancellationToken);

                                var totalPartsNumber = FileHelper.CalculateChunksForFile(fileSize, uploadedFileAdditionalParameters.PartSize);
                                var alreadyDownloadedFileSize = PartRequestProcessorHelper.CalculateAlreadyProcessedFileSize(
                                    uploadedParts.Select(s => s.PartNumber).ToList(), totalPartsNumber, uploadedFileAdditionalParameters.PartSize);

                                // Only the remaining bytes are counted, so the logged total and
                                // upload speed reflect this run.
                                totalFilesSizeToUpload += fileSize - alreadyDownloadedFileSize;
                            }
                            else
                            {
                                totalFilesSizeToUpload += fileSize;
                            }

                            // The handler is attached before queuing, so progress from the
                            // processor reaches OnUploadProgressChanged as soon as it runs.
                            uploadPartsRequestProcessor.Progress += MultipartUploadProgressHandler;
                            taskManager.AddTask(uploadPartsRequestProcessor.ProcessAsync, uploadedFileAdditionalParameters.FilePath);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while preparing a file goes through the provider hook, and
                        // the exception it returns is thrown.
                        throw HandleUploadExceptionAndThrow(e, credentials, uploadedFileAdditionalParameters.FilePath);
                    }
                }

                await taskManager.ProcessTasks(cancellationToken);

                sw.Stop();
                // jobInfo and filePath hold the last file's values, so these summary lines name
                // only that file.
                log.LogInfo($"{nameof(UploadAsync)}:: Job id: {jobInfo}. File path: {filePath}. Uploading finished.");
                log.LogInfo($"MultipartUploader:: Job id: {jobInfo}. File path: {filePath}. Time elapsed: {(sw.Elapsed.TotalSeconds):F2} sec");
                log.LogInfo($"MultipartUploader:: Job id: {jobInfo}. File path: {filePath}. Files total size: {(totalFilesSizeToUpload / 1024.0 / 1024.0):F2} MB");

                // Log current ServiceURL if it's configured
                if (!string.IsNullOrEmpty(credentials.ServiceUrl))
                {
                    log.LogInfo($"ServiceURL: {credentials.ServiceUrl}");
                }

                // The speed line is skipped after cancellation, since the elapsed time then does
                // not match the bytes counted.
                if (!cancellationToken.IsCancellationRequested)
                {
                    log.LogInfo($"MultipartUploader:: Job id: {jobInfo}. File path: {filePath}. Upload speed:" +
                        $" {(totalFilesSizeToUpload / (sw.ElapsedMilliseconds / 1000.0) / 1024 / 1024):F2} MB/sec");
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (transferUtilityUploader != null)
                {
                    transferUtilityUploader.OnProgressChanged -= TransferUtilityUploadProgressHandler;
                }
                if (uploadPartsRequestProcessor != null)
                {
                    uploadPartsRequestProcessor.Progress -= MultipartUploadProgressHandler;
                }

                s3Client?.Dispose();
            }
        }

        /// <summary>
        /// Returns true for any object that is not in Glacier storage, and for a Glacier object
        /// whose restore has finished, shown by RestoreExpiration being set while no restore is
        /// running. It returns false while a restore is running, and also after sending a new
        /// restore request for an object that was never restored. Exceptions from the metadata call
        /// propagate to the caller's retry loop.
        /// </summary>
        private async Task<bool> CheckIfReadyForRestoreAsync(S3AuthModelBase credentials, string filePath, int daysForRestoreRequest, CancellationToken token)
        {
            IAmazonS3 s3Client = null;
            try
            {
                s3Client = clientCreator.CreateS3Client(credentials);

                var keyName = Path.GetFileName(filePath);
                var getFileMetaDataResponse = await s3Client.GetObjectMetadataAsync(credentials.Bucket, keyName, token);

                if (getFileMetaDataResponse.StorageClass == S3StorageClass.Glacier)
                {
                    // storage class should be read from GetFileMetaData, since we appened new restore requests
                    // to the same file and can be in process of restoring not existing version of the item
                    log.LogInfo($"File '{keyName}' restore status: {getFileMetaDataResponse.StorageClass.Value}");

                    // we are still in progress of the previous file restore
                    if (getFileMetaDataResponse.RestoreInProgress)
                    {
                        log.LogInfo($"File '{keyName}' restore progress: {getFileMetaDataResponse.RestoreInProgress}");
                        return false;
                    }

                    // RestoreExpiration property is null
                    else if (!getFileMetaDataResponse.RestoreExpiration.HasValue)
                    {
                        log.LogInfo($"File '{keyName}' restore progress: restore requested");
                        // StorageClass is glacier and `Restore` property is null, means file was never restored so far,
                        // so we need to start restoring it
                        await s3Client.RestoreObjectAsync(credentials.Bucket, keyName,
                                daysForRestoreRequest, token);
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                s3Client?.Dispose();
            }
        }

        /// <summary>
        /// Sends a single ListObjects request after checking the bucket exists, so the result holds
        /// at most one response page and no continuation is followed.
        /// </summary>
        private async Task<List<TCloudReplicationItemInfo>> GetListOfObjectsInBucketByRequest(TAuthModel credentials, ListObjectsRequest request, CancellationToken token)
        {
            try
            {
                using var client = clientCreator.CreateS3Client(credentials);

                await S3ValidationHelper.CheckIfBucketExistAsync(client, credentials.Bucket, token);

                var listObjectsResponse = await client.ListObjectsAsync(request, token);
                var result = new List<TCloudReplicationItemInfo>();

                // Each object is mapped to the provider's item type, with ItemLocation taken from
                // the provider's GetStorageType.
                foreach (var obj in listObjectsResponse.S3Objects)
                {
                    result.Add(new TCloudReplicationItemInfo()
                    {
                        BucketName = obj.BucketName,
                        ItemLocation = GetStorageType(obj),
                        KeyName = obj.Key,
                        LastModified = obj.LastModified,
                        Size = obj.Size
                    });
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInBucketWithRetryCountOnExceptionAsync(TAuthModel credentials, BrowsingParametersModel browsingParameters, CancellationToken token)
        {
            var retryCount = 0;
            var operationFinishedSuccessfully = false;
            var bucketList = new List<BaseCloudReplicationItemInfo>();
            do
            {
                try
                {
                    ListObjectsRequest request;
                    // Prefix and Marker are never set together: a non-empty Prefix always wins,
                    // and StartFromKey is used only when Prefix is empty.
                    if (browsingParameters.MaxNumberOfKeysInResponse != 0)
                    {
                        // With a positive key limit and no prefix, Marker is set even when
                        // StartFromKey is null or empty.
                        request = !string.IsNullOrEmpty(browsingParameters.Prefix) ?
                            new ListObjectsRequest()
                            {
                                BucketName = credentials.Bucket,
                                MaxKeys = browsingParameters.MaxNumberOfKeysInResponse,
                                Prefix = browsingParameters.Prefix
                            }
                             :
                            new ListObjectsRequest()
                            {
                                BucketName = credentials.Bucket,
                                MaxKeys = browsingParameters.MaxNumberOfKeysInResponse,
                                Marker = browsingParameters.StartFromKey
                            };
                    }
                    else
                    {
                        // Without a key limit the service's default page size applies; with
                        // neither a prefix nor a start key, the request lists the bucket from its
                        // first key.
                        request = !string.IsNullOrEmpty(browsingParameters.Prefix) ?
                            new ListObjectsRequest()
                            {
                                BucketName = credentials.Bucket,
                                Prefix = browsingParameters.Prefix
                            }
                        : !string.IsNullOrEmpty(browsingParameters.StartFromKey) ?
                            new ListObjectsRequest()
                            {
                                BucketName = credentials.Bucket,
                                Marker = browsingParameters.StartFromKey
                            }
                        :
                            new ListObjectsRequest()
                            {
                                BucketName = credentials.Bucket
                            };
                    }
                    var objects = await GetListOfObjectsInBucketByRequest(credentials, request, token);

                    // Converts the provider-typed items to the base type that the public browse
                    // methods return.
                    bucketList = objects.OfType<BaseCloudReplicationItemInfo>().ToList();

                    operationFinishedSuccessfully = true;
                }
                catch (Exception e)
                {
                    // A failed listing is retried from scratch until it succeeds or
                    // HandleExceptionWithRetryCount throws.
                    HandleExceptionWithRetryCount(e, nameof(GetListOfFilesInCloudAsync), ref retryCount, token);
                }
            } while (!operationFinishedSuccessfully);

            return bucketList;
        }

        /// <summary>
        /// Creates a fresh client for each attempt and disposes it in the finally, so a failed
        /// attempt never reuses a client.
        /// </summary>
        private async Task<List<MultipartUpload>> GetListOfMultipleUploadsWithRetryCountOnExceptionAsync(TAuthModel credentials, CancellationToken cancellationToken)
        {
            var retryCount = 0;
            var operationFinishedSuccessfully = false;
            IAmazonS3 s3Client = null;
            List<MultipartUpload> multipartUploads = new List<MultipartUpload>();

            do
            {
                try
                {
                    s3Client = clientCreator.CreateS3Client(credentials);
                    // Returns the uploads from a single response for the bucket, with no paging
                    // past the first result set.
                    multipartUploads = (await s3Client.ListMultipartUploadsAsync(credentials.Bucket, cancellationToken)).MultipartUploads;

                    operationFinishedSuccessfully = true;
                }
                catch (Exception e)
                {
                    HandleExceptionWithRetryCount(e, nameof(GetListOfMultipartUploadsAsync), ref retryCount, cancellationToken);
                }
                finally
                {
                    s3Client?.Dispose();
                }
            } while (!operationFinishedSuccessfully);

            return multipartUploads;
        }


        #endregion

        #region ProgressHandlers
        private void TransferUtilityDownloadProgressHandler(object sender, TDownloadProgress downloadProgress)
        {
            // Forwards transfer-utility download progress unchanged to subscribers.
            OnDownloadProgressChanged?.Invoke(downloadProgress);
        }

        private void TransferUtilityUploadProgressHandler(object sender, TUploadProgress uploadProgress)
        {
            // Records the reported chunk size in the shared partSize field.
            partSize = uploadProgress.ChunkSize;
            // Tags the progress as coming from the transfer-utility path, so subscribers can tell
            // empty-file uploads from multipart ones.
            uploadProgress.UploadType = UploadType.TransferUtility;
            uploadProgress.ChunkSize = uploadProgress.ChunkSize;

            OnUploadProgressChanged?.Invoke(uploadProgress);
        }

        private void MultipartUploadProgressHandler(TUploadProgress uploadProgress)
        {
            partSize = uploadProgress.ChunkSize;
            // Tags the progress as multipart so subscribers can tell it apart from
            // transfer-utility progress.
            uploadProgress.UploadType = UploadType.Multipart;
            uploadProgress.ChunkSize = uploadProgress.ChunkSize;

            OnUploadProgressChanged?.Invoke(uploadProgress);
        }

        private void DownloadProgressHandler(TDownloadProgress downloadProgress)
        {
            // Forwards part-processor download progress unchanged to subscribers.
            OnDownloadProgressChanged?.Invoke(downloadProgress);
        }
        #endregion
    }
}
