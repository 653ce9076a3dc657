/*
 * Exposes upload, download and listing operations where the remote side is the directory in
 * credentials.FilePath. The constructor turns configuration values into a part size in bytes and a
 * worker count, falling back to 32 MB and one worker. Download and Upload walk their parameter
 * lists in order, building one part processor per file. Each processor's Progress event is
 * forwarded to OnDownloadProgressChanged or OnUploadProgressChanged, the processor is awaited, and
 * the elapsed time and speed are logged. The first failing file is logged and rethrown, which
 * stops the remaining files. Listing searches that directory by file name and builds item info
 * from file metadata.
 */
using CloudInteractionManager.SimpleFileTransfer.Interfaces;
using Common;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferOperations : ISimpleFileTransferOperations
    {
        /// <summary>
        /// Default worker count, used when SFTMaxSimultaneousWorkers is missing, zero or not an
        /// integer.
        /// </summary>
        private const int DefaultMaxSimultaneousWorkers = 1;
        /// <summary>
        /// In the short constructor this value is both the default part size in MB and the largest
        /// size the configuration may set.
        /// </summary>
        private const int DefaultMaxPartSizeInMB = 32;

        private IConfiguration configuration;
        private ILog log;
        private long partSize;
        private int maxSimultaneousConnections;
        private int minPartSizeAllowed;
        private int throttlingRetryTimeoutSec;

        public event Action<ReplicationItemUploadEventArgs> OnUploadProgressChanged;
        public event Action<ReplicationItemDownloadEventArgs> OnDownloadProgressChanged;

        /// <summary>
        /// int.Parse makes construction throw when ThrottlingRetryTimeoutSec is missing or is not
        /// an integer.
        /// </summary>
        public SimpleFileTransferOperations(ILog log, IConfiguration configuration)
            : this(log, configuration, DefaultMaxPartSizeInMB, DefaultMaxSimultaneousWorkers,
                  int.Parse(configuration["ThrottlingRetryTimeoutSec"]))
        {
        }

        public SimpleFileTransferOperations(
            ILog logger,
            IConfiguration configuration,
            long defaultPartSize,
            int defaultPaxSimultaneousConnections,
            int throttlingRetryTimeoutSec)
        {
            this.log = logger;
            this.configuration = configuration;
            // GetPartSize works in MB, so the result is scaled to bytes here; for example, 32
            // gives 33,554,432 bytes.
            partSize = GetPartSize(defaultPartSize) * 1024 * 1024;
            // The configured worker count is passed to each processor as its connection limit.
            maxSimultaneousConnections = GetMaxSimultaneousWorkers(defaultPaxSimultaneousConnections);
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
        }

        public async Task UploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadedParameters, CancellationToken token)
        {
            try
            {
                await Upload((SimpleFileTransferAuthModel)credentials, uploadedParameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Takes the same path as UploadAsync; any resume state reaches the processor inside the
        /// parameters, for example UploadedPartsNumbers.
        /// </summary>
        public async Task ContinueUploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> uploadedParameters, CancellationToken token)
        {
            try
            {
                await Upload((SimpleFileTransferAuthModel)credentials, uploadedParameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as DownloadAsync; resuming depends on each item's DownloadedPartsNumbers.
        /// </summary>
        public async Task ContinueDownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadparameters, CancellationToken token)
            => await Download((SimpleFileTransferAuthModel)credentials, downloadparameters, token);

        public async Task DownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadparameters, CancellationToken token)
        {
            try
            {
                await Download((SimpleFileTransferAuthModel)credentials, downloadparameters, token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<BaseCloudReplicationItemInfo> GetFileInCloudAsync(AuthModelBase credentials, string itemName, CancellationToken token)
        {
            // Only the file name is used as the search prefix; GetListOfFilesInCloudAsync reads
            // Prefix and ignores MaxNumberOfKeysInResponse.
            BrowsingParametersModel browseParameters = new SimpleFileTransferBrowsingParametersModel()
            {
                Prefix = FileHelper.GetFileName(itemName),
                MaxNumberOfKeysInResponse = 1
            };

            // Returns the first match, or null when nothing in the directory matches.
            return (await GetListOfFilesInCloudAsync(credentials, browseParameters, token)).FirstOrDefault();
        }
        public Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudAsync(AuthModelBase credentialsBase, BrowsingParametersModel browseParameters, CancellationToken token)
        {
            List<string> filePaths = new List<string>();
            SimpleFileTransferAuthModel credentials = (SimpleFileTransferAuthModel)credentialsBase;

            // Searches credentials.FilePath for the prefix and fills filePaths through the ref
            // argument; the work is synchronous and is wrapped in a completed task below.
            FileHelper.DirSearchByPattern(credentials.FilePath, false, browseParameters.Prefix, ref filePaths);

            // Each match is queried separately for its name, last write time in UTC and size.
            return Task.FromResult(filePaths.Select(f => new BaseCloudReplicationItemInfo(){
                FilePath = f,
                KeyName = FileHelper.GetFileName(f),
                LastModified = FileHelper.GetLastWriteTimeUTC(f),
                Size = FileHelper.GetFileSize(f)
            }).ToList());
        }

        public async Task<List<BaseCloudReplicationItemInfo>> GetListOfFilesInCloudWithGivenFilePathsAsync(AuthModelBase credentialsBase, IEnumerable<string> filePaths, CancellationToken cancellationToken)
        {
            List<BaseCloudReplicationItemInfo> cloudList = new List<BaseCloudReplicationItemInfo>();
            SimpleFileTransferAuthModel credentials = (SimpleFileTransferAuthModel)credentialsBase;

            foreach (var filePath in filePaths)
            {
                // Only the file name of each input path is kept, and it is looked up in
                // credentials.FilePath; the input's own directory appears only in the error
                // message.
                string filename = FileHelper.Combine(credentials.FilePath, FileHelper.GetFileName(filePath));

                var fileInCloud = await GetFileInCloudAsync(credentials, filename, cancellationToken);
                // The first missing file throws, so a partial list is never returned; otherwise
                // the results follow the input order.
                if (fileInCloud == null)
                {
                    throw new FileNotFoundException($"File with name '{filename}' was't found at path: {FileHelper.GetDirectoryName(filePath)}");
                }
                cloudList.Add(fileInCloud);
            }

            return cloudList;
        }

        #region private methods
        private long GetPartSize(long defaultMaxPartSize)
        {
            long partSize = 0;
            // A missing or unparseable value leaves partSize at 0.
            long.TryParse(configuration["SFTPartSizeMB"], out partSize);
            // Example with a cap of 32: a configured value of 64 logs a warning and gives 32, a
            // value of 0 or a missing value gives 32, and 16 gives 16.
            if (partSize > defaultMaxPartSize)
            {
                log.LogWarning($"Part size: {partSize} is greater than maximum allowed size: {defaultMaxPartSize}." +
                    $"Part size will be: {defaultMaxPartSize}");
                return defaultMaxPartSize;
            }
            if (partSize == 0)
            {
                return defaultMaxPartSize;
            }

            return partSize;
        }

        private int GetMaxSimultaneousWorkers(int defaultMaxSimultaneousWorkers)
        {
            int maxSimultaneousWorkers = 0;
            // Any nonzero parsed value wins over the default; for example, "4" gives 4, and a
            // missing key gives the default.
            int.TryParse(configuration["SFTMaxSimultaneousWorkers"], out maxSimultaneousWorkers);
            if (maxSimultaneousWorkers != 0)
            {
                return maxSimultaneousWorkers;
            }

            return defaultMaxSimultaneousWorkers;
        }

        private async Task Download(SimpleFileTransferAuthModel credentials,
            List<DownloadAdditionalParameters> downloadParametersList,
            CancellationToken cancellationToken)
        {
            SimpleFileTransferDownloadPartRequestProcessor sftDownloadPartProcessor = null;
            string originalFilepath = string.Empty;
            string downloadfilePath = string.Empty;
            long currentRequestPartSty = 0;

            try
            {
                // The try wraps the whole loop, so one failing item ends the download of every
                // later item in the list.
                foreach (var downloadParameters in downloadParametersList)
                {
                    // A part size of 0 in an item means the instance part size in bytes is used.
                    currentRequestPartSty = downloadParameters.PartSize == 0 ? partSize : downloadParameters.PartSize;
                    downloadfilePath = downloadParameters.FilePath;
                    string fileName = FileHelper.GetFileName(downloadfilePath);
                    // The source is the destination's file name inside credentials.FilePath, so
                    // both ends always share the same file name.
                    originalFilepath = FileHelper.Combine(credentials.FilePath, fileName);

                    if (!FileHelper.FileExists(originalFilepath))
                    {
                        // A missing source file throws before any processor is created.
                        throw new FileNotFoundException($"File by path '{originalFilepath}' not exist");
                    }
                    var fileSize = FileHelper.GetFileSize(originalFilepath);
                    var actualSize = fileSize;

                    if (FileHelper.FileExists(downloadfilePath))
                    {
                        // When the destination already exists, the bytes covered by the recorded
                        // parts are subtracted, so the logged size and speed cover only the
                        // remaining bytes.
                        var alreadyProcessedFileSize = PartRequestProcessorHelper.CalculateAlreadyProcessedFileSize(downloadParameters.DownloadedPartsNumbers, fileSize, currentRequestPartSty);
                        if (alreadyProcessedFileSize != fileSize)
                        {
                            actualSize = fileSize - alreadyProcessedFileSize;
                        }
                    }

                    // A file whose parts are all recorded as downloaded is skipped, with no
                    // processor and no progress event; an empty file always goes through the
                    // processor.
                    if (FileHelper.CalculateChunksForFile(fileSize, currentRequestPartSty) > downloadParameters.DownloadedPartsNumbers.Count || fileSize == 0)
                    {
                        sftDownloadPartProcessor = new SimpleFileTransferDownloadPartRequestProcessor(
                            configuration,
                            credentials,
                            log,
                            downloadParameters.DownloadedPartsNumbers,
                            originalFilepath,
                            downloadfilePath,
                            currentRequestPartSty,
                            minPartSizeAllowed,
                            maxSimultaneousConnections,
                            throttlingRetryTimeoutSec,
                            downloadParameters.JobMetaInfo);

                        // Subscribes before ProcessAsync so that progress from initialization
                        // onward is forwarded to OnDownloadProgressChanged.
                        sftDownloadPartProcessor.Progress += DownloadProgressHandler;
                        var sw = new Stopwatch();
                        sw.Start();
                        await sftDownloadPartProcessor.ProcessAsync(cancellationToken);
                        log.LogInfo($"{nameof(DownloadAsync)}::Downloading finished.");
                        sw.Stop();
                        log.LogInfo($"SimpleFileTransferDownloader::Time elapsed: {sw.Elapsed.TotalSeconds:F2} sec");
                        // The size is divided twice by 1024.0, so the logged MB means MiB.
                        log.LogInfo($"SimpleFileTransferDownloader::File size: {(actualSize / 1024.0 / 1024.0):F2} MB");
                        log.LogInfo($"SimpleFileTransferDownloader::Download speed:" +
                            $" {(actualSize / (sw.ElapsedMilliseconds / 1000.0) / 1024.0 / 1024.0):F2} MB/sec");
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the paths of the item that failed and rethrows the original exception
                // unchanged.
                log.LogError($"Downloading failed. File path: {originalFilepath}, Downloading path: {downloadfilePath}. Message: {e.Message}");
                throw;
            }
            finally
            {
                // Detaches the handler from the processor created most recently, also when an
                // error ended the loop.
                if (sftDownloadPartProcessor != null)
                {
                    sftDownloadPartProcessor.Progress -= DownloadProgressHandler;
                }
            }
        }

        private async Task Upload(SimpleFileTransferAuthModel credentials,
            List<UploadAdditionalParameters> uploadParameters,
            CancellationToken token)
        {
            SimpleFileTransferUploadpartRequestProcessor sftUploadPartProcessor = null;
            SimpleFileTransferUploadAdditionalParameters uploadAdditionalParameters = null;

            foreach (var uploadParameter in uploadParameters)
            {
                try
                {
                    // Each item must be a SimpleFileTransferUploadAdditionalParameters; any other
                    // type, or null, throws a plain Exception naming the type it found.
                    uploadAdditionalParameters = uploadParameter as SimpleFileTransferUploadAdditionalParameters;
                    if (uploadAdditionalParameters == null)
                    {
                        throw new Exception("Incorrect upload additional parameters type. " +
                            $"Expected: {typeof(SimpleFileTransferUploadAdditionalParameters)}." +
                            "Actual: " + uploadParameter?.GetType().Name);
                    }

                    var fileSize = FileHelper.GetFileSize(uploadAdditionalParameters.FilePath);
                    var actualSize = fileSize;
                    // The destination is the source's file name inside credentials.FilePath.
                    string filePath = FileHelper.Combine(credentials.FilePath, FileHelper.GetFileName(uploadAdditionalParameters.FilePath));

                    if (FileHelper.FileExists(filePath))
                    {
                        // Example: a 100 MiB local file with 40 MiB already at the destination
                        // gives an actualSize of 60 MiB for the speed log, while the size log
                        // below still shows 100 MiB.
                        var alreadyProcessedFileSize = FileHelper.GetFileSize(filePath);
                        if (alreadyProcessedFileSize != fileSize)
                        {
                            actualSize = fileSize - alreadyProcessedFileSize;
                        }
                    }
                    // Builds the same path as filePath above, and this one is what the processor
                    // uses as its target.
                    string uploadPath = FileHelper.Combine(credentials.FilePath, FileHelper.GetFileName(uploadAdditionalParameters.FilePath));

                    // Uploads always use the instance part size; unlike downloads, there is no
                    // part size per item.
                    sftUploadPartProcessor = new SimpleFileTransferUploadpartRequestProcessor(
                        configuration,
                        credentials,
                        uploadPath,
                        partSize,
                        log,
                        minPartSizeAllowed,
                        maxSimultaneousConnections,
                        throttlingRetryTimeoutSec,
                        uploadAdditionalParameters);

                    // The handler is attached per file and detached in the finally block after
                    // that file.
                    sftUploadPartProcessor.Progress += UploadProgressHandler;
                    var sw = new Stopwatch();
                    sw.Start();
                    await sftUploadPartProcessor.ProcessAsync(token);
                    log.LogInfo($"{nameof(UploadAsync)}::Uploading finished.");
                    sw.Stop();
                    log.LogInfo($"{nameof(SimpleFileTransferOperations)} SimpleFileTransferUploader::Time elapsed: {sw.Elapsed.TotalSeconds:F2} sec");
                    log.LogInfo($"{nameof(SimpleFileTransferOperations)}::File size: {(fileSize / 1024.0 / 1024.0):F2} MB");
                    log.LogInfo($"{nameof(SimpleFileTransferOperations)}::Upload speed:" +
                        $" {(actualSize / (sw.ElapsedMilliseconds / 1000.0) / 1024.0 / 1024.0):F2} MB/sec");
                }
                catch (Exception e)
                {
                    // The try sits inside the loop, but rethrowing still ends the upload of the
                    // remaining items.
                    log.LogError($"Uploading failed. File path: {uploadAdditionalParameters?.FilePath}, Uploading path: {credentials.FilePath}. Message: {e.Message}");
                    throw;
                }
                finally
                {
                    if (sftUploadPartProcessor != null)
                    {
                        sftUploadPartProcessor.Progress -= UploadProgressHandler;
                    }
                }
            }
        }

        private void UploadProgressHandler(SimpleFileTransferUploadProgress progress)
        {
            // The specific progress type is raised as its base event args, and the
            // null-conditional call does nothing when there are no subscribers.
            OnUploadProgressChanged?.Invoke(progress);
        }

        private void DownloadProgressHandler(SimpleFileTransferDownloadProgress progress)
        {
            // Same forwarding for downloads, using the processor's progress object as the event
            // argument.
            OnDownloadProgressChanged?.Invoke(progress);
        }
        #endregion
    }
}
