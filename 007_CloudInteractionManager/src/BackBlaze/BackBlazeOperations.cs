/*
 * Runs BackBlaze bucket operations: multi-file upload and download, file listing and lookup,
 * deletion of finished or unfinished files, and bucket lifecycle rules. Uploads and downloads
 * build one part-request processor per file, queue each processor's ProcessAsync on a
 * TaskExecutionManager capped at the parallel-files setting, then await them all and log totals
 * and speed. Processor progress events are relayed to the public OnUploadProgressChanged and
 * OnDownloadProgressChanged events. Listing calls run inside retry loops that create a fresh
 * client per attempt. Those loops share currentTimeout, which HandleExceptionWithRetryCount grows
 * after each failure and which every client created later in any method starts with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.BackBlaze;
using CloudInteractionManager.BackBlaze.Client;
using CloudInteractionManager.BackBlaze.Interfaces;
using CloudInteractionManager.BackBlaze.Exceptions;
using Microsoft.Extensions.Configuration;
using Common.EventArgs;
using System.IO;
using System.Diagnostics;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using ReplicatorCommon.Exceptions;

namespace CloudInteractionManager.BackBlaze
{
    public class BackBlazeOperations : Interfaces.IBackBlazeOperations
    {
        private ILog logger;
        private IConfiguration configuration;
        /// <summary>
        /// Failure count at which HandleExceptionWithRetryCount stops retrying; with 3, the third
        /// failure throws RetryCountExceededException, so at most three attempts are made.
        /// </summary>
        private int maxRetryCount;
        /// <summary>
        /// Passed unchanged to every upload part processor, so it applies per file, not across the
        /// files uploaded in parallel.
        /// </summary>
        private int maxUploadSimultaneousNetConnections;
        /// <summary>
        /// Passed unchanged to every download part processor, again per file.
        /// </summary>
        private int maxDownloadSimultaneousNetConnections;
        /// <summary>
        /// Holds bytes: the constructor multiplies the configured megabyte value by 1024 * 1024.
        /// </summary>
        private long partSizeInMB;
        /// <summary>
        /// When false, a BackBlazeCapExceedException ends a retry loop at once; when true it is
        /// retried like any other error.
        /// </summary>
        private bool retryWhenCapLimitationExceeded;
        private int throttlingRetryTimeoutSec;
        /// <summary>
        /// Upper bound handed to IncreaseTimeSpan when currentTimeout grows.
        /// </summary>
        private TimeSpan maxAllowedTimeSpanPerRequest;
        /// <summary>
        /// Mutable per-instance timeout used for each new client and as the sleep length between
        /// retries; only the constructor and HandleExceptionWithRetryCount assign it, so growth
        /// carries over to later calls.
        /// </summary>
        private TimeSpan currentTimeout;
        /// <summary>
        /// Amount currentTimeout is grown by after each failed listing attempt.
        /// </summary>
        private TimeSpan increaseTimeoutSize;
        /// <summary>
        /// Both parallel counts are clamped to 1..100 by SetParrallelFilesCountProcessing.
        /// </summary>
        private int parallelFilesUpload;
        private int parallelFilesDownload;

        /// <summary>
        /// Reads every setting by key and parses it; a missing key yields null and a non-numeric
        /// value fails to parse, so either throws here. Time-related keys are in seconds and the
        /// part size key in megabytes.
        /// </summary>
        public BackBlazeOperations(ILog logger, IConfiguration configuration)
            : this(logger,
                int.Parse(configuration["RetryCountMaxValue"]),
                int.Parse(configuration["MaxBackBlazeUploadSimultaneousNetConnections"]),
                int.Parse(configuration["MaxBackBlazeDownloadSimultaneousNetConnections"]),
                long.Parse(configuration["BackBlazePartSizeMb"]),
                bool.Parse(configuration["RetryWhenCapLimitationExceeded"]),
                int.Parse(configuration["ThrottlingRetryTimeoutSec"]),
                int.Parse(configuration["MaxAllowedTimeSpanPerRequest"]),
                int.Parse(configuration["DefaultTimeoutPerRequest"]),
                int.Parse(configuration["IncreaseTimeoutStep"]),
            int.Parse(configuration["BackBlazeParallelFilesUpload"]),
            int.Parse(configuration["BackBlazeParallelFilesDownload"])
            )
        {
            // Only this constructor stores configuration, which is later passed to each part
            // processor; instances built with the numeric constructor pass null there.
            this.configuration = configuration;
            // The clients read the optional authorize address setting from this configuration.
            BackBlazeOperationsClient.Configuration = configuration;
        }

        /// <summary>
        /// All time arguments are whole seconds and partSize is in megabytes; they are converted
        /// below.
        /// </summary>
        public BackBlazeOperations(ILog logger,
            int maxRetryCount,
            int maxUploadSimultaneousNetConnections,
            int maxDownloadSimultaneousNetConnections,
            long partSize,
            bool retryWhenCapLimitationExceeded,
            int throttlingRetryTimeoutSec,
            int maxAllowedTimeSpanPerRequest,
            int defaultTimeoutPerRequest,
            int increaseTimeoutSize,
            int parallelFilesUpload,
            int parallelFilesDownload
            )
        {
            this.logger = logger;
            this.maxRetryCount = maxRetryCount;
            this.maxUploadSimultaneousNetConnections = maxUploadSimultaneousNetConnections;
            this.maxDownloadSimultaneousNetConnections = maxDownloadSimultaneousNetConnections;
            // For example, a partSize of 5 is stored as 5 * 1024 * 1024 = 5,242,880 bytes.
            this.partSizeInMB = partSize * 1024 * 1024;
            this.retryWhenCapLimitationExceeded = retryWhenCapLimitationExceeded;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            this.maxAllowedTimeSpanPerRequest = TimeSpan.FromSeconds(maxAllowedTimeSpanPerRequest);
            this.currentTimeout = TimeSpan.FromSeconds(defaultTimeoutPerRequest);
            this.increaseTimeoutSize = TimeSpan.FromSeconds(increaseTimeoutSize);
            // Clamps rather than rejects out-of-range parallel counts.
            this.SetParrallelFilesCountProcessing(parallelFilesUpload, parallelFilesDownload);
        }

        /// <summary>
        /// Raised from the private handlers below, which each processor's Progress event is wired
        /// to during Upload and Download.
        /// </summary>
        public event Action<ReplicationItemUploadEventArgs> OnUploadProgressChanged;
        public event Action<ReplicationItemDownloadEventArgs> OnDownloadProgressChanged;

        /// <summary>
        /// The cast throws InvalidCastException for non-BackBlaze credentials before any file is
        /// touched; the catch rethrows the exception unchanged.
        /// </summary>
        public async Task UploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadAdditionalParameters, CancellationToken cancellationToken)
        {
            try
            {
                await Upload((BackBlazeAuthModel)credentials, uploadAdditionalParameters, cancellationToken);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Follows the same path as UploadAsync; whether a file resumes is decided inside Upload by
        /// the UploadId on its parameters.
        /// </summary>
        public async Task ContinueUploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadParameters, CancellationToken cancellationToken)
        {
            try
            {
                await Upload((BackBlazeAuthModel)credentials, uploadParameters, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same path as DownloadAsync; resuming comes from each item's DownloadedPartsNumbers,
        /// which the processor and size calculation use to skip finished parts.
        /// </summary>
        public async Task ContinueDownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadParameters, CancellationToken cancellationToken)
        {
            try
            {
                await Download((BackBlazeAuthModel)credentials, downloadParameters, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task DownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadParameters, CancellationToken cancellationToken)
        {
            try
            {
                await Download((BackBlazeAuthModel)credentials, downloadParameters, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists with the name as prefix and at most one key, then takes the first result or null
        /// when nothing matches. Because it is a prefix match, when itemName itself is absent the
        /// result can be another key that merely starts with it.
        /// </summary>
        public async Task<BaseCloudReplicationItemInfo> GetFileInCloudAsync(AuthModelBase credentials, string itemName, CancellationToken token)
        {
            BackBlazeBrowsingParametersModel bbModel = new BackBlazeBrowsingParametersModel()
            {
                Prefix = itemName,
                MaxNumberOfKeysInResponse = 1
            };

            return (await this.GetListOfFilesInCloudAsync(credentials, bbModel, token))
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs one listing through the retry loop and maps each file to a BackBlazeItemInfo. For
        /// bucket "b1" and file "x/y.bin", FilePath becomes "b1/x/y.bin" while KeyName stays
        /// "x/y.bin".
        /// </summary>
        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudAsync(AuthModelBase credentials, BrowsingParametersModel browseParameters, CancellationToken cancellationToken)
        {
            var backupedItemsList = new List<BackBlazeItemInfo>();

            BackBlazeAuthModel backBlazeCredentials = credentials as BackBlazeAuthModel;

            // Uses a soft cast so a wrong credential type yields a message naming both types
            // instead of an InvalidCastException.
            if (backBlazeCredentials == null)
                throw new Exception($"Incorrect credentials type. Expected: {typeof(BackBlazeAuthModel).Name}, but actual is {credentials.GetType().Name}");

            var filesResponse = await this.GetListOfFilesWithRetryOnExceptionsAsync(backBlazeCredentials, browseParameters, cancellationToken);

            foreach (var item in filesResponse.Files)
            {
                backupedItemsList.Add(new BackBlazeItemInfo()
                {
                    FilePath = backBlazeCredentials.BucketName + "/" + item.FileName,
                    FileId = item.FileId,
                    ContentSha1 = item.ContentSha1,
                    ContentType = item.ContentType,
                    Size = item.Size,
                    KeyName = item.FileName,
                    UploadTimestamp = item.UploadTimestamp,
                    LastModified = Common.Helpers.DateTimeHelpers.DateTimeFromUnixTimestampMillis(item.UploadTimestamp)
                });
            }

            // Copies into a list typed by the base class, which the return type requires.
            return new List<BaseCloudReplicationItemInfo>(backupedItemsList);
        }

        /// <summary>
        /// Resolves each local path to its cloud entry by file name, one listing request per path,
        /// keeping the order of filePaths. The first path with no match throws
        /// BackBlazeBucketKeyNotFoundException, so a partial list is never returned. Results carry
        /// the caller's local FilePath plus the cloud KeyName and Size.
        /// </summary>
        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudWithGivenFilePathsAsync(AuthModelBase credentials, IEnumerable<string> filePaths, CancellationToken cancellationToken)
        {
            var backupedItemsList = new List<BackBlazeItemInfo>();

            try
            {
                // Throws for a credential type other than BackBlazeAuthModel, which lets the soft
                // cast below be used without a null check.
                PartRequestProcessorHelper.CheckAuthenticationTypeAndThrow<BackBlazeAuthModel>(credentials);

                var backBlazeCredentials = credentials as BackBlazeAuthModel;

                foreach (var filePath in filePaths)
                {
                    // validate
                    FileHelper.ValidateDirectory(filePath);
                    // Only the file name part of the path is searched, so the directory portion
                    // plays no part in the lookup.
                    string fileName = FileHelper.GetFileName(filePath);

                    var item = await this.GetFileInCloudAsync(credentials, fileName, cancellationToken);

                    // because cloud key has format {bucket}/{fileName} and there will be another key {bucket}/{fileName}/{partNumber}
                    // for big item we cant list all contents and iterate it at once
                    if (item != null)
                    {
                        backupedItemsList.Add(new BackBlazeItemInfo()
                        {
                            FilePath = filePath,
                            KeyName = item.KeyName,
                            Size = item.Size,
                        });
                    }
                    else
                    {
                        throw new BackBlazeBucketKeyNotFoundException($"Item {fileName} was not found in bucket {backBlazeCredentials.BucketName}");
                    }
                }
            }
            catch (Exception e)
            {
                // Logs both the outer and inner-most messages, then rethrows the original
                // exception to the caller.
                logger.LogError(e.Message);
                var ie = e.GetInnerMostExceptionOrSelf();
                logger.LogError($"Inner most error HResult: {ie.HResult}, Message: {ie.Message}, Type:{ie.GetType().Name}");
                throw;
            }

            return new List<BaseCloudReplicationItemInfo>(backupedItemsList);
        }

        /// <summary>
        /// Public entry to the same retry loop that deletion uses.
        /// </summary>
        public async Task<BackBlazeUnfinishedlargeFilesResult> GetListOfUnfinishedLargeFiles(BackBlazeAuthModel credentials, CancellationToken cancellationToken)
        {
            return await this.GetListOfUnfinisgedFilesWithRetryOnExceptionsAsync(credentials, cancellationToken);
        }

        /// <summary>
        /// For each name, deletes the first finished file whose key starts with it; if none is
        /// listed, cancels an unfinished large file with exactly that name. The unfinished list is
        /// fetched once, before the loop. Lost connections surface as
        /// NoInternetConnectionException, while any other error is logged and swallowed, and the
        /// items after the failing one are not processed.
        /// </summary>
        public async Task DeleteSnapshotFromCloud(BackBlazeAuthModel credentials, List<string> items, CancellationToken cancellationToken)
        {
            try
            {
                // One client, built with the current timeout, serves every delete and cancel in
                // this call; these calls are not retried.
                IBackBlazeClient client = new BackBlazeOperationsClient(logger, credentials, this.currentTimeout);
                await client.Initialize();

                BackBlazeUnfinishedlargeFilesResult unfinishedFiles = await this.GetListOfUnfinisgedFilesWithRetryOnExceptionsAsync(credentials, cancellationToken);

                foreach (var item in items)
                {
                    var bbModel = new BrowsingParametersModel
                    {
                        Prefix = item,
                        StartFromKey = string.Empty,
                        MaxNumberOfKeysInResponse = 1
                    };
                    // Waits synchronously on the retried listing; Result wraps a failure in
                    // AggregateException, which is why the catch below unwraps to the inner-most
                    // exception.
                    var bbResponce = this.GetListOfFilesWithRetryOnExceptionsAsync(credentials, bbModel, cancellationToken).Result;
                    List<BackBlazeFile> bbFileList = bbResponce.Files;
                    // The listing is a prefix match, so the deleted file is the first key that
                    // starts with item.
                    if(bbFileList.Any())
                    {
                        // DeleteFileFromBucket
                        BackBlazeFile bbFile = await client.DeleteFileFromBucket(bbFileList.First().FileId, bbFileList.First().FileName, cancellationToken);
                        logger.LogInfo($"File with name '{bbFile.FileName}' and fileId: {bbFile.FileId} was deleted from bucket: {credentials.BucketName}");
                    }
                    else
                    {
                        // Unlike the listing above, unfinished files are matched on the exact name
                        // and only the first match is cancelled.
                        var entryForRemoving = unfinishedFiles.Files.FirstOrDefault(s => s.FileName == item);
                        if (entryForRemoving != null)
                        {
                            var bbUnfinishedResponce = await client.CancelLargeFile(entryForRemoving.FileId, cancellationToken);
                            logger.LogInfo($"File '{bbUnfinishedResponce.FileName}' with fileId: {bbUnfinishedResponce.FileId} was removed from bucket: {credentials.BucketName}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Both the outer exception and the unwrapped one are checked, since errors may
                // arrive wrapped by Result.
                var ie = e.GetInnerMostExceptionOrSelf();
                if (e.DetectConnectionLostException() || ie is BackBlazeServerConnectionErrorException)
                {
                    throw new NoInternetConnectionException(ie.Message);
                }
                logger.LogError($"DeleteSnapshotFromCloud failed. Message: {ie.Message}");
            }
        }

        /// <summary>
        /// Sends a single lifecycle rule for the given prefix on the credentials' bucket; null day
        /// counts are passed on as-is. There is no retry here, so client errors reach the caller.
        /// </summary>
        public async Task ConfigureBucketLifecycle(BackBlazeAuthModel credentials, int? daysFromHidingToDeleting, int? daysFromUploadingToHiding, string prefix, CancellationToken cancellationToken)
        {
            IBackBlazeClient client = new BackBlazeOperationsClient(logger, credentials, this.currentTimeout);
            await client.Initialize();

            BackBlazeBucketLifeCycleConfig lifeCycleConfig = new BackBlazeBucketLifeCycleConfig()
            {
                BucketName = credentials.BucketName,
                DaysFromHidingToDeleting = daysFromHidingToDeleting,
                DaysFromUploadingToHiding = daysFromUploadingToHiding,
                FileNamePrefix = prefix
            };

            await client.UpdateBucketLifecycleRules(lifeCycleConfig, cancellationToken);
        }

        #region Internal

        /// <summary>
        /// For each parameter set, builds a download processor, subscribes to its progress, adds
        /// the bytes still to fetch to a running total and queues its ProcessAsync on a manager
        /// limited to parallelFilesDownload. After all tasks finish it logs elapsed time, size and
        /// speed; on failure it logs details and rethrows.
        /// </summary>
        private async Task Download(BackBlazeAuthModel credentials, List<DownloadAdditionalParameters> downloadParametersList, CancellationToken cancellationToken)
        {
            BackBlazeDownloadPartRequestProcessor downloader = null;
            var taskExecutionManager = new TaskExecutionManager(logger, parallelFilesDownload);

            Stopwatch sw = new Stopwatch();
            long totalDownloadedFileSize = 0;
            string pathToDownload = string.Empty;
            long partSize = 0;
            string jobInfo = string.Empty;
            try
            {
                sw.Start();

                foreach (var downloadParameters in downloadParametersList)
                {
                    jobInfo = downloadParameters.JobMetaInfo;
                    pathToDownload = downloadParameters.FilePath;
                    // A PartSize of 0 means a fresh download using the configured size in bytes;
                    // otherwise the stored size is kept so resumed part numbers map to the same
                    // byte ranges.
                    partSize = downloadParameters.PartSize == 0 ? partSizeInMB : downloadParameters.PartSize;
                    // create processor for each file
                    downloader = new BackBlazeDownloadPartRequestProcessor(configuration, credentials, logger, pathToDownload, partSize,
                        maxDownloadSimultaneousNetConnections, retryWhenCapLimitationExceeded, downloadParameters.DownloadedPartsNumbers, downloadParameters.JobMetaInfo, throttlingRetryTimeoutSec);
                    // Subscribed before the task is queued so no progress report from this
                    // processor is missed.
                    downloader.Progress += MultipartDownloadProgressHandler;
                    // calculate downloading size for each file to increase download progress
                    var alreadyLoadedSize = this.CalculateDownloadingSize(credentials, partSize, pathToDownload, downloadParameters.DownloadedPartsNumbers, cancellationToken);

                    taskExecutionManager.AddTask(downloader.ProcessAsync, pathToDownload); // create download task

                    // The total counts only bytes left to fetch, so the logged speed reflects this
                    // run rather than parts finished earlier.
                    totalDownloadedFileSize += alreadyLoadedSize; // calculate total file size
                }

                await taskExecutionManager.ProcessTasks(cancellationToken); // process download

                // format logs
                logger.LogInfo($"DownloadAsync::Job id: {jobInfo}. File path: {pathToDownload}. Downloading finished");
                sw.Stop();
                // jobInfo and pathToDownload hold values from the last item in the list when these
                // lines run.
                logger.LogInfo($"MultipartDownloader::Job id: {jobInfo}. File path: {pathToDownload}. Time elapsed: {sw.Elapsed.TotalSeconds:F2} sec");
                logger.LogInfo($"MultipartDownloader::Job id: {jobInfo}. File path: {pathToDownload}. Downloaded size: {(totalDownloadedFileSize / 1024d / 1024d):F2} MB");

                // calculate download speed
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Example: 100 MB remaining over 20,000 ms gives 100 / 20 = 5.00 MB/sec.
                    // Skipped when cancellation was requested, since the figure would not match a
                    // finished transfer.
                    logger.LogInfo($"MultipartDownloader::Job id: {jobInfo}. File path: {pathToDownload}." +
                        $" Download speed: {(totalDownloadedFileSize / (sw.ElapsedMilliseconds / 1000d) / 1024d / 1024d):F2} MB/sec");
                }
            }
            catch (Exception e)
            {
                var ie = e.GetInnerMostExceptionOrSelf();
                logger.LogError($"Job id: {jobInfo}. File path: {pathToDownload}. Inner most error HResult: {ie.HResult}, Message: {ie.Message}, Type:{ie.GetType().Name}");
				logger.LogError($"Job id: {jobInfo}. File path: {pathToDownload}. Bucket: {credentials.BucketName}. Download path: {pathToDownload}. Part size: {partSizeInMB}. Download method failed. Error message: {e.Message}");

                // A not-found error triggers a diagnostic log of unfinished uploads under the same
                // name before the exception is rethrown.
                if (e.GetInnerMostExceptionOrSelf() is BackBlazeNotFoundException)
                {
                    this.GetAndLogUnfinishedFileVersions(credentials, pathToDownload, cancellationToken);
                }

                throw;
            }
            finally
            {
                // Detaches the handler from the most recently created processor.
                if (downloader != null)
                    downloader.Progress -= MultipartDownloadProgressHandler;
            }
        }

        /// <summary>
        /// Fetches unfinished large files for the bucket, keeps those whose name equals the file
        /// name of pathToDownload, and logs each one's id and upload timestamp. Any error is logged
        /// and not rethrown, so the method returns whatever was gathered, possibly an empty list.
        /// </summary>
        private List<BackBlazeStartLargeFileUploadResult> GetAndLogUnfinishedFileVersions(BackBlazeAuthModel backBlazeCredentials, string pathToDownload, CancellationToken cancellationToken)
        {
            List<BackBlazeStartLargeFileUploadResult> unfinishedFiles = new List<BackBlazeStartLargeFileUploadResult>();
            try
            {
                string fileName = FileHelper.GetFileName(pathToDownload);
                // Blocks on the retried listing; an exhausted retry lands in the catch below.
                var fileVersions = this.GetListOfUnfinishedLargeFiles(backBlazeCredentials, cancellationToken).Result;
                var filesResponse = fileVersions.Files;

                if (filesResponse.Any())
                {
                    unfinishedFiles.AddRange(filesResponse.Where(s => s.FileName == fileName).Select(s => s));
                }

                if (unfinishedFiles.Any())
                {
                    logger.LogInfo($"File with name '{fileName}' have some unfinished versions:");
                    foreach (var item in unfinishedFiles)
                    {
                        logger.LogInfo($"\nFile name: {item.FileName}" +
                            $"\nFileId: {item.FileId}\n" +
                            $"Upload timestamp: {item.UploadTimestamp}\n");
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError($"GetAndLogUnfinishedFileVersions method failed. Error message: {e.Message}");
            }

            return unfinishedFiles;
        }

        /// <summary>
        /// Validates each parameter set, measures the local file, creates an upload processor with
        /// the right part size, subscribes to its progress and queues it on a manager limited to
        /// parallelFilesUpload. After ProcessTasks completes it logs total size, time and speed.
        /// Missing files and exhausted retries get short log lines, other errors the inner-most
        /// details; every failure is rethrown.
        /// </summary>
        private async Task Upload(BackBlazeAuthModel credentials, List<UploadAdditionalParameters> uploadparameters, CancellationToken token)
        {
            BackBlazeUploadPartRequestProcessor uploadPartsRequestProcessor = null;
            var taskExecutionManager = new TaskExecutionManager(logger, parallelFilesUpload);

            Stopwatch sw = new Stopwatch();
            long totalFilesSizeToUpload = 0;
            long fileSizeToUpload = 0;
            string filePath = string.Empty;
            string jobInfo = string.Empty;
            try
            {
                sw.Start();

                foreach (var uploadParameters in uploadparameters)
                {
                    filePath = uploadParameters.FilePath;
                    jobInfo = uploadParameters.JobMetaInfo;
                    // Items must be BackBlazeUploadAdditionalParameters; any other type throws
                    // before ProcessTasks is awaited.
                    BackBlazeUploadAdditionalParameters uploadAdditionalParameters = uploadParameters as BackBlazeUploadAdditionalParameters;
                    if (uploadAdditionalParameters == null)
                        throw new Exception($"Incorrect upload additional parameters type. " +
                            $"Expected: {typeof(BackBlazeUploadAdditionalParameters)}." +
                            $"Actual: {uploadParameters.GetType().Name}");
                    // Checked up front so a missing file fails with FileNotFoundException, handled
                    // by its own catch, instead of inside a processor.
                    if (!FileHelper.FileExists(uploadAdditionalParameters.FilePath))
                    {
                        throw new FileNotFoundException($"File '{ uploadAdditionalParameters.FilePath }' not found.");
                    }

                    // get file size
                    fileSizeToUpload = FileHelper.GetFileSize(uploadAdditionalParameters.FilePath);

                    // create processor for each file
                    if(string.IsNullOrEmpty(uploadAdditionalParameters?.UploadId))
                    {
                        // we use partSize from user
                        uploadPartsRequestProcessor = new BackBlazeUploadPartRequestProcessor(configuration, credentials, logger, credentials.BucketName,
                            fileSizeToUpload, this.partSizeInMB, maxUploadSimultaneousNetConnections, maxRetryCount, retryWhenCapLimitationExceeded, throttlingRetryTimeoutSec, uploadAdditionalParameters);
                    }
                    else
                    {
                        // we use partSize from file parameters, cause resume upload needed
                        uploadPartsRequestProcessor = new BackBlazeUploadPartRequestProcessor(configuration, credentials, logger, credentials.BucketName,
                            fileSizeToUpload, uploadAdditionalParameters.PartSize, maxUploadSimultaneousNetConnections, maxRetryCount, retryWhenCapLimitationExceeded, throttlingRetryTimeoutSec, uploadAdditionalParameters);
                    }
                    
                    // Subscribed before queuing so early progress from this processor is relayed.
                    uploadPartsRequestProcessor.Progress += MultipartUploadProgressHandler;

                    taskExecutionManager.AddTask(uploadPartsRequestProcessor.ProcessAsync, uploadAdditionalParameters.FilePath); // create upload task

                    // Whole file sizes are summed here, so for resumed uploads the total includes
                    // parts sent earlier.
                    totalFilesSizeToUpload += fileSizeToUpload;
                }

                await taskExecutionManager.ProcessTasks(token); // process all uploads

                // format logs
                logger.LogInfo($"UploadAsync:: Job id: {jobInfo}. File path: {filePath}. Uploading finished.");
                sw.Stop();
                logger.LogInfo($"MultipartUploader:: Job id: {jobInfo}. File path: {filePath}. Time elapsed: {sw.Elapsed.TotalSeconds:F2} sec");
                logger.LogInfo($"MultipartUploader::Job id: {jobInfo}. File path: {filePath}. Files total size: {(totalFilesSizeToUpload / 1024d / 1024d):F2} MB");

                // calculate upload speed
                if (!token.IsCancellationRequested)
                {
                    // Same formula as downloads: bytes divided by elapsed seconds, then twice by
                    // 1024 to get MB/sec.
                    logger.LogInfo($"MultipartUploader:: Job id: {jobInfo}. File path: {filePath}. Upload speed: " +
                        $"{(totalFilesSizeToUpload / (sw.ElapsedMilliseconds / 1000d)/1024 / 1024):F2} MB/sec");
                }
            }
            catch (FileNotFoundException e)
            {
                logger.LogError("File " + filePath + " was not found. Message: " + e.Message);
                throw;
            }
            catch (RetryCountExceededException e)
            {
                logger.LogError($"Job id: {jobInfo}. File path: {filePath}. Retry count was exceeded. Message: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                var ie = e.GetInnerMostExceptionOrSelf();
                logger.LogError($"Job id: {jobInfo}. File path: {filePath}. Inner most error HResult: {ie.HResult}, Message: {ie.Message}, Type:{ie.GetType().Name}");
                logger.LogError($"Job id: {jobInfo}. Bucket: {credentials.BucketName}. Upload path: {filePath}. Part size: {partSizeInMB}. Upload method failed. Error message: {e.Message}");

                throw;
            }
            finally
            {
                if (uploadPartsRequestProcessor != null)
                    uploadPartsRequestProcessor.Progress -= MultipartUploadProgressHandler;
            }
        }

        /// <summary>
        /// Passes the processor's progress straight to the public event, which accepts it as
        /// ReplicationItemUploadEventArgs; nothing is raised when there are no subscribers.
        /// </summary>
        private void MultipartUploadProgressHandler(BackBlazeUploadProgress uploadProgress)
        {
            this.OnUploadProgressChanged?.Invoke(uploadProgress);
        }

        /// <summary>
        /// Download counterpart of the relay above.
        /// </summary>
        private void MultipartDownloadProgressHandler(BackBlazeDownloadProgress downloadProgress)
        {
            this.OnDownloadProgressChanged?.Invoke(downloadProgress);
        }

        /// <summary>
        /// Lists the file name as a prefix with one key, takes that entry's cloud size, or 0 when
        /// nothing is listed, and subtracts what the helper reports as already processed for the
        /// given part numbers. For example, if the helper reports 30 MB done of a 100 MB file, 70
        /// MB is returned.
        /// </summary>
        private long CalculateDownloadingSize(BackBlazeAuthModel credentials, long downloadPartSize, string pathToDownload, List<int> alreadyDownloadedParts, CancellationToken cancellationToken)
        {
            try
            {
                string fileName = FileHelper.GetFileName(pathToDownload);

                BackBlazeBrowsingParametersModel bbModel = new BackBlazeBrowsingParametersModel()
                {
                    Prefix = fileName,
                    StartFromKey = string.Empty,
                    MaxNumberOfKeysInResponse = 1
                };
                // Synchronous wait on the retried listing; its exceptions propagate to Download.
                var bbResponce = this.GetListOfFilesWithRetryOnExceptionsAsync(credentials, bbModel, cancellationToken).Result;
                var itemSize = bbResponce.Files.Select(s => s.Size).FirstOrDefault();

                // subtract from summaryFilesSize already processed filePart sizes
                var processedFileSize = PartRequestProcessorHelper.CalculateAlreadyProcessedFileSize(alreadyDownloadedParts, itemSize, downloadPartSize);

                return itemSize - processedFileSize;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Repeats the listing until it succeeds; the only other exit is an exception thrown by
        /// HandleExceptionWithRetryCount. Each attempt builds and initializes a new client with the
        /// current timeout, so a timeout grown by a failure takes effect on the next try.
        /// </summary>
        private async Task<BackBlazeGetListFilesResponse> GetListOfFilesWithRetryOnExceptionsAsync(BackBlazeAuthModel backBlazeCredentials,
            BrowsingParametersModel browseParameters, CancellationToken cancellationToken)
        {
            BackBlazeGetListFilesResponse filesResponse = null;
            int retryCount = 0;
            bool operationFinishedSuccessfully = false;
            do
            {
                try
                {
                    IBackBlazeClient client = new BackBlazeOperationsClient(logger, backBlazeCredentials, this.currentTimeout);
                    await client.Initialize();

                    int maxKeys = 0;

                    // calculate max keys in response
                    if (string.IsNullOrEmpty(browseParameters.StartFromKey))
                    {
                        filesResponse = await client.GetListOfFilesInBucket(backBlazeCredentials.BucketName, browseParameters.Prefix,
                            browseParameters.StartFromKey, browseParameters.MaxNumberOfKeysInResponse, cancellationToken);
                    }
                    else
                    {
                        // Mind that we gonna set maxResponseKeys as requested maxnumberKeys + 1, 
                        // because StartFromKey item must be included in request and removed from results
                        if (browseParameters.MaxNumberOfKeysInResponse < 1000) // back blaze limitation
                        {
                            maxKeys = browseParameters.MaxNumberOfKeysInResponse + 1;
                        }
                        else
                        {
                            maxKeys = browseParameters.MaxNumberOfKeysInResponse;
                        }

                        filesResponse = await client.GetListOfFilesInBucket(backBlazeCredentials.BucketName, browseParameters.Prefix,
                            browseParameters.StartFromKey, maxKeys, cancellationToken);

                        // Remove StartFromKey item from results
                        if (filesResponse.Files.Any(s => s.FileName == browseParameters.StartFromKey))
                            filesResponse.Files.Remove(filesResponse.Files.First(s => s.FileName == browseParameters.StartFromKey));
                    }

                    operationFinishedSuccessfully = true;
                }
                catch(Exception e)
                {
                    HandleExceptionWithRetryCount(e, "GetListOfFilesInCloudAsync", ref retryCount, cancellationToken);
                }
            }
            while (!operationFinishedSuccessfully);

            return filesResponse;
        }

        /// <summary>
        /// Same retry pattern as the file listing, for unfinished large files in the bucket.
        /// </summary>
        private async Task<BackBlazeUnfinishedlargeFilesResult> GetListOfUnfinisgedFilesWithRetryOnExceptionsAsync(BackBlazeAuthModel credentials, CancellationToken cancellationToken)
        {
            BackBlazeUnfinishedlargeFilesResult unfinishedlargeFilesResult = null;
            int retryCount = 0;
            bool operationFinishedSuccessfully = false;
            do
            {
                try
                {
                    IBackBlazeClient client = new BackBlazeOperationsClient(logger, credentials, this.currentTimeout);
                    await client.Initialize();

                    unfinishedlargeFilesResult = await client.GetListOfUnfinishedLargeFiles(credentials.BucketName, cancellationToken);
                    
                    operationFinishedSuccessfully = true;
                }
                catch (Exception e)
                {
                    HandleExceptionWithRetryCount(e, "GetListOfUnfinishedLargeFiles", ref retryCount, cancellationToken);
                }
            }
            while (!operationFinishedSuccessfully);

            return unfinishedlargeFilesResult;
        }

        /// <summary>
        /// Decides whether a failed attempt is retried. The checks run in order: bucket or key not
        /// found rethrows; cap exceeded rethrows unless retrying is enabled; cancellation throws
        /// TaskCanceledException; the count is raised and, once it reaches maxRetryCount,
        /// RetryCountExceededException is thrown. Otherwise it grows currentTimeout and sleeps that
        /// long before returning to the caller's loop.
        /// </summary>
        private void HandleExceptionWithRetryCount(Exception e, string methodName, ref int retryCount, CancellationToken cancellationToken)
        {
            var auxManager = new PartRequestProcessorManager(logger);

            var innerMost = e.GetInnerMostExceptionOrSelf();
            logger.LogError($"Inner most error HResult: {innerMost.HResult}, Message: {innerMost.Message}, Type:{innerMost.GetType().Name}");

            // Both the outer and inner-most exceptions are tested because client errors may arrive
            // wrapped.
            if (e is BackBlazeBucketNotFoundException || e is BackBlazeBucketKeyNotFoundException
                || innerMost is BackBlazeBucketNotFoundException || innerMost is BackBlazeBucketKeyNotFoundException)
            {
                logger.LogError($"{nameof(BackBlazeOperations)}::{methodName}:: Bucket or bucket key was not found.");

                throw e;
            }
            // With retryWhenCapLimitationExceeded true, a cap error falls through and is retried
            // like any other failure.
            if (e is BackBlazeCapExceedException || innerMost is BackBlazeCapExceedException)
            {
                if (!retryWhenCapLimitationExceeded)
                {
                    logger.LogError($"{nameof(BackBlazeOperations)}::{methodName}:: {nameof(BackBlazeCapExceedException)} exception occured.");

                    throw e;
                }
            }
            // Checked before counting, so a cancelled operation does not consume a retry.
            if (cancellationToken.IsCancellationRequested)
            {
                throw new TaskCanceledException($"{nameof(BackBlazeOperations)}::{methodName}::Task was cancelled");
            }
            // Pre-increment: with maxRetryCount 3, failures one and two sleep and retry, and
            // failure three throws.
            logger.LogError(string.Format("Retry count: {0}", ++retryCount));
            if (retryCount >= this.maxRetryCount)
            {
                string message = $"Retry count exceeded {this.maxRetryCount}. Error message: {innerMost.Message}";
                logger.LogError(message);

                throw new RetryCountExceededException(message, e);
            }
            // Connection-loss errors add a log line with the native error code; they are retried
            // like other failures.
            if (e.DetectConnectionLostException())
            {
                var nativeCode = e.GetNativeErrorCode();
                logger.LogError($"{nameof(BackBlazeOperations)}::{methodName}:: Error message: {innerMost.Message}. Native error code: {nativeCode}");
            }
            // increase request timeout
            this.currentTimeout = auxManager.IncreaseTimeSpan(this.currentTimeout, this.increaseTimeoutSize, this.maxAllowedTimeSpanPerRequest);

            logger.LogError($"{nameof(BackBlazeOperations)}::{methodName}:: Error message: {innerMost.Message}");
            logger.LogWarning($"Retrying::throttling for {this.currentTimeout} seconds...  ");

            // Blocks the calling thread for the whole new timeout, so waits grow with each
            // failure.
            Thread.Sleep(TimeSpan.FromSeconds(this.currentTimeout.TotalSeconds));
        }

        /// <summary>
        /// Clamps both counts to 1..100: 0 becomes 1, 250 becomes 100, and 8 stays 8.
        /// </summary>
        private void SetParrallelFilesCountProcessing(int puf, int pdf)
        {
            if (puf <= 0) { this.parallelFilesUpload = 1; } else if (puf > 100) { this.parallelFilesUpload = 100; } else { this.parallelFilesUpload = puf; }
            if (pdf <= 0) { this.parallelFilesDownload = 1; return; } else if (pdf > 100) { this.parallelFilesDownload = 100; return; } else { this.parallelFilesDownload = pdf; }
        }
        #endregion
    }
}
