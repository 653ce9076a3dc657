/*
 * Downloads one S3 object into a local file in byte-range parts, with resume and Glacier restore
 * handling on top of the PartsRequestProcessor base. InitializeRequestsAsync checks the key and
 * bucket, looks at the storage class, reads the object size and prepares a full-size stub file.
 * CreateRequestsAsync then queues one ranged GetObjectRequest for each part not listed in
 * downloadedParts. The base runs each queued request through ExecuteRequestAsync and
 * HandleResponseAsync. HandleResponseAsync writes the part into the stub at its offset, adjusts
 * currentTimeout from the measured duration and reports progress. CompleteRequestsAsync sends the
 * final 100% report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Helpers;
using Common.Interfaces;
using Microsoft.Extensions.Configuration;
using AuthModelBase = Common.Models.S3Compatible.S3AuthModelBase;

namespace CloudInteractionManager.S3Compatible.Base
{
    /// <summary>
    /// Subclasses supply the processor name, the validation step, Glacier support and the error
    /// hooks. TDownloadProgress is created by the base and filled here for every progress report.
    /// </summary>
    public abstract class S3DownloadPartRequestProcessor<TDownloadProgress, TAuthModel> :
        PartsRequestProcessor<GetObjectRequest, GetObjectResponse, TDownloadProgress>
        where TDownloadProgress : S3DownloadProgress, new()
        where TAuthModel : AuthModelBase
    {
        /// <summary>
        /// Static, so there is one lock per closed generic type, shared by all its instances; it
        /// serializes stub-file creation and resizing.
        /// </summary>
        private static readonly object lockFile = new object();
        protected IS3ClientStrategy clientCreator;
        protected IConfiguration configuration;
        protected string downloaderPartRequestProcessorName;
        /// <summary>
        /// One-based numbers of the parts already on disk, matched against the loop index in
        /// CreateRequestsAsync; when it is empty the stub file is (re)created before downloading.
        /// </summary>
        protected List<int> downloadedParts;

        #region Paths

        /// <summary>
        ///     Bucket name on cloud
        /// </summary>
        protected string bucketName;

        /// <summary>
        ///     File path on local machine
        /// </summary>
        protected string filePath;

        #endregion

        /// <summary>
        ///     File name on cloud
        /// </summary>
        protected string keyName;

        #region Requests params

        /// <summary>
        ///     Big file size on cloud
        /// </summary>
        protected long fileSize;

        /// <summary>
        ///     Current part size
        /// </summary>
        protected long partSize;

        #endregion

        #region PartRequestProcessor params

        /// <summary>
        ///     Minimum part size allowed
        /// </summary>
        protected long minPartSizeAllowed;

        /// <summary>
        /// Seconds InitializeRequestsAsync sleeps between failed attempts.
        /// </summary>
        protected int throttlingRetryTimeoutSec;

        /// <summary>
        /// Job identifier text that is added to every log line and progress report.
        /// </summary>
        protected string jobMetaInfo;

        /// <summary>
        /// Recomputes the per-request timeout from measured durations and formats error logs.
        /// </summary>
        protected PartRequestProcessorManager partRequestProcessorManager;
        protected int maxSimultaneousNetConnections;
        /// <summary>
        /// Null on a normal download; the Glacier branches of InitializeRequestsAsync set it, and
        /// every progress report carries it.
        /// </summary>
        protected object downloadProgressState;

        #endregion

        #region Abstract methods

        /// <summary>
        /// Name used as a prefix in log messages; it is called from the constructor, so an override
        /// runs before the derived constructor body has set any fields.
        /// </summary>
        protected abstract string GetDownloadPertRequestProcessorName();
        /// <summary>
        /// Called by CreateRequestsAsync for any failure other than cancellation; if it returns
        /// without throwing, the error is only logged.
        /// </summary>
        protected abstract void HandleCreateRequestExceptions(Exception e);
        /// <summary>
        /// Runs first in every attempt of InitializeRequestsAsync; an exception here counts as a
        /// failed attempt and is retried.
        /// </summary>
        protected abstract Task ValidateKeyNameAndBucketAsync(IAmazonS3 s3Client, string bucketName, string keyName,
            CancellationToken cancellationToken);

        /// <summary>
        /// When false, Glacier objects are not treated specially and are downloaded as usual.
        /// </summary>
        protected abstract bool IsGlacierSupported();
        /// <summary>
        /// Value stored in downloadProgressState when the object is still being restored or a
        /// restore has just been requested.
        /// </summary>
        protected abstract object ReturnRequestedFromGlacierDownloadProgressState();
        /// <summary>
        /// Called on every failed initialization attempt before the retry limit is checked;
        /// throwing from it stops the retries.
        /// </summary>
        protected abstract void HandleInitializeRequestsExceptions(Exception e);

        #endregion

        #region Ctor

        /// <summary>
        /// Starts a fresh download: the chained constructor gets an empty downloadedParts list, so
        /// initialization will create or resize the stub file.
        /// </summary>
        protected S3DownloadPartRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator,
            TAuthModel authModel, ILog log, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections,
            int throttlingRetryTimeoutSec, string jobMetaInfo)
            : this(configuration, clientCreator, authModel, log, filePath, minPartSizeAllowed,
                maxSimultaneousNetConnections, throttlingRetryTimeoutSec, new List<int>(), jobMetaInfo)
        {
            partRequestProcessorManager = new PartRequestProcessorManager(log);
            this.configuration = configuration;
        }

        /// <summary>
        /// Resume constructor: downloadedParts lists the parts already written, and those parts are
        /// skipped when requests are queued.
        /// </summary>
        protected S3DownloadPartRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator,
            TAuthModel authModel, ILog log, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections,
            int throttlingRetryTimeoutSec, List<int> downloadedParts,
            string jobMetaInfo)
            : base(configuration, authModel, log)
        {
            this.clientCreator = clientCreator;
            this.configuration = configuration;
            this.filePath = filePath;
            bucketName = authModel.Bucket;
            this.maxSimultaneousNetConnections = maxSimultaneousNetConnections;
            this.minPartSizeAllowed = minPartSizeAllowed;
            // The object key is the local file's name, e.g. "/tmp/a.bin" gives key "a.bin"; the
            // bucket comes from the auth model.
            keyName = Path.GetFileName(filePath);
            fileSize = 0;
            // Parts keep the minimum allowed size; InitializeRequestsAsync resets this to the same
            // value before it splits the file.
            partSize = minPartSizeAllowed;

            this.downloadedParts = downloadedParts;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            this.jobMetaInfo = jobMetaInfo;

            partRequestProcessorManager = new PartRequestProcessorManager(log);
            downloaderPartRequestProcessorName = GetDownloadPertRequestProcessorName();
        }

        #endregion

        /// <summary>
        /// Exposes the constructor argument as the base's concurrency limit.
        /// </summary>
        protected override int MaxSimultaneousNetConnections => maxSimultaneousNetConnections;

        /// <summary>
        ///     Starts a ranged get-object request and starts timing it
        /// </summary>
        /// <param name="request">get-request</param>
        /// <param name="wholeDownloadCancellation"></param>
        /// <returns></returns>
        protected override Task<GetObjectResponse> ExecuteRequestAsync(GetObjectRequest request, CancellationToken wholeDownloadCancellation)
        {
            IAmazonS3 s3Client = null;
            try
            {
                // A new client is built for each request so that it uses the latest currentTimeout
                // computed in HandleResponseAsync.
                s3Client = clientCreator.CreateS3ClientWithTimeout((Common.Models.S3Compatible.S3AuthModelBase)authModel, currentTimeout);
                var requestTask = s3Client.GetObjectAsync(request, wholeDownloadCancellation);
                // The stopwatch is keyed by the request object; HandleResponseAsync stops it,
                // reads it and removes the entry.
                stopwatches[request] = new Stopwatch();
                stopwatches[request].Start();

                return requestTask;
            }
            finally
            {
                s3Client?.Dispose();
            }
        }

        protected override async Task HandleResponseAsync(GetObjectResponse response, GetObjectRequest parentRequest,
            CancellationToken cancellationToken)
        {
            // Byte ranges are inclusive, so 0–1048575 gives 1048576 bytes.
            var rangeSize = ConvertToSize(parentRequest.ByteRange);

            try
            {
                // A response with no stream is skipped entirely; CreateRequestsAsync relies on
                // this for parts that are already downloaded.
                if (response.ResponseStream != null)
                {
                    //считаем длительность запроса
                    stopwatches[parentRequest].Stop();
                    // The measured duration feeds CalculateTimeSpan, which bounds the timeout for
                    // the next clients by maxAllowedTimeSpanPerRequest.
                    var spentTime = stopwatches[parentRequest].Elapsed;
                    //считаем таймаут для следующего запроса
                    currentTimeout =
                        partRequestProcessorManager.CalculateTimeSpan(spentTime, defaultTimeoutPerRequest,
                            maxAllowedTimeSpanPerRequest.TotalMilliseconds);
                    //изымаем
                    stopwatches.Remove(parentRequest);

                    log.LogInfo(
                        string.Format(
                            "{0}::Job id: {1}. File path: {2}. Download of range [{3}] takes {4}. :Current timeout: {5}",
                            downloaderPartRequestProcessorName, jobMetaInfo, filePath,
                            parentRequest.ByteRange.FormattedByteRange,
                            spentTime,
                            currentTimeout));

                    // Logs each write-progress event the response raises.
                    response.WriteObjectProgressEvent += new EventHandler<WriteObjectProgressArgs>((s, e) =>
                    {
                        log.LogInfo(string.Format(".........response stream info: {0}: {1} %, {2} / {3}",
                            e.FilePath,
                            e.PercentDone,
                            e.TransferredBytes,
                            e.TotalBytes));
                    });


                    // The stub file must already exist because the part is written into it at its
                    // offset; without it the download stops here.
                    if (!FileHelper.FileExists(filePath))
                        throw new FileNotFoundException(string.Format("File '{0}' not found. Download will be cancelled.",
                            filePath));

                    // Disposing the stream releases the connection even when the copy fails; any
                    // copy error is rethrown as CopyDataFromS3StreamException with the original
                    // message only.
                    using (var responseStream = response.ResponseStream)
                        try
                        {
                            // Writes the bytes from Start to End of the range into filePath, using
                            // the current timeout.
                            await CopyStreamToFile(responseStream, currentTimeout, filePath,
                                parentRequest.ByteRange.Start, parentRequest.ByteRange.End, cancellationToken);
                        }
                        catch (Exception e)
                        {
                            throw new CopyDataFromS3StreamException(e.Message);
                        }

                    // Percent is rounded to two decimals, e.g. 6291456 of 12582912 bytes gives 50.
                    transferredSize += rangeSize;
                    totalProgress = Math.Round(transferredSize / (double)fileSize * 100, 2);

                    progress.DownloadType = DownloadType.Multipart;
                    progress.RangeStart = parentRequest.ByteRange.Start;
                    progress.RangeSize = rangeSize;
                    progress.PartSize = partSize;
                    // The part number is derived from the range start and partSize, so it matches
                    // the numbering used for downloadedParts.
                    progress.PartNumber = FileHelper.GetPartNumber(parentRequest.ByteRange.Start, partSize);
                    progress.ProgressPercent = totalProgress;
                    progress.Path = filePath;
                    progress.Bucket = bucketName;
                    progress.DownloadProgressState = downloadProgressState;
                    progress.JobMetaInfo = jobMetaInfo;

                    // Parts skipped during resume do not reach this line.
                    processedPartsCount++;

                    await OnProgressAsync(progress, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Logs the innermost exception's type and message, then rethrows the original so
                // the base decides what to do with it.
                var innerEx = ErrorsHelper.GetInnerMostExceptionOrSelf(ex);
                log.LogError(string.Format(
                    "Job id: {0}. File path: {1}. Handle response error. Type: {2}. Message: {3}.",
                    jobMetaInfo,
                    filePath,
                    innerEx.GetType().Name,
                    innerEx.Message));
                throw;
            }
        }


        /// <summary>
        /// Retries the whole preparation until it succeeds, is cancelled or reaches the base's
        /// retryCountMaxValue; a new client is created and then disposed on each attempt.
        /// </summary>
        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {
            var requestCreated = false;
            var retryCount = 0;
            IAmazonS3 s3Client = null;

            log.LogInfo(string.Format(
                "InitializeRequestsAsync::{0}:: Job id: {1}. File path: {2}. Downloading started.",
                downloaderPartRequestProcessorName,
                jobMetaInfo,
                filePath));


            do
            {
                try
                {
                    log.LogInfo(string.Format("Job id: {0}. File path: {1}. Validating key and bucket name...",
                        jobMetaInfo, filePath));

                    s3Client = clientCreator.CreateS3ClientWithTimeout((Common.Models.S3Compatible.S3AuthModelBase)authModel, currentTimeout);

                    await ValidateKeyNameAndBucketAsync(s3Client, bucketName, keyName, cancellationToken);

                    log.LogInfo(string.Format("Job id: {0}. File path: {1}. Validating key and bucket name...OK",
                        jobMetaInfo, filePath));

                    //проверка, что такой файл есть и что он не добавлялся в архив
                    var objectMetaData = await s3Client.GetObjectMetadataAsync(
                        bucketName,
                        keyName,
                        cancellationToken);


                    // Glacier case: a restore in progress or a newly requested restore ends
                    // initialization with no requests queued, while an already restored copy is
                    // downloaded normally.
                    if (IsGlacierSupported() &&
                        objectMetaData.StorageClass == S3StorageClass.Glacier)
                    {
                        log.LogWarning(
                            string.Format("Job id: {0}. File path: {1}. Object {2} has Glacier storage class..",
                                jobMetaInfo, filePath, keyName)
                        );

                        if (objectMetaData.RestoreInProgress)
                        {
                            log.LogWarning(
                                string.Format(
                                    "Job id: {0}. File path: {1} ... and restore still in progress. Check status later",
                                    jobMetaInfo, filePath));
                            downloadProgressState = ReturnRequestedFromGlacierDownloadProgressState();
                            requestCreated = true;
                            // The break leaves the retry loop; the finally block still disposes
                            // the client.
                            break;
                        }

                        // No restore expiration means no restored copy exists yet, so a one-day
                        // restore is requested.
                        if (!objectMetaData.RestoreExpiration.HasValue)
                        {
                            log.LogWarning(
                                string.Format("Job id: {0}. File path: {1}  ... requesting restore...", jobMetaInfo,
                                    filePath));
                            await s3Client.RestoreObjectAsync(bucketName, keyName, 1, cancellationToken);
                            log.LogWarning(
                                string.Format(
                                    "Job id: {0}. File path: {1} ... requesting restore...OK. Check status later",
                                    jobMetaInfo, filePath));
                            downloadProgressState = ReturnRequestedFromGlacierDownloadProgressState();
                            requestCreated = true;
                            break;
                        }

                        log.LogWarning(string.Format(
                            "Job id: {0}. File path: {1}  ... but it restored now until " + objectMetaData.RestoreExpiration
                                .ToString(), jobMetaInfo, filePath));
                    }


                    // Size is read by listing the bucket, and parts are then sized from
                    // minPartSizeAllowed.
                    fileSize = await GetFileSizeAsync(cancellationToken);
                    partSize = minPartSizeAllowed;

                    //Если файла в актуальном состоянии нет на диске, приходится создавать болванку большого размера
                    //если фаил есть - в него дописываем части
                    if (!downloadedParts.Any())
                        await CreateStubFile(filePath, fileSize);

                    //Создаем запросы

                    await CreateRequestsAsync(downloadedParts, cancellationToken);

                    requestCreated = true;
                    break;
                }
                catch (Exception e)
                {
                    // Only a TaskCanceledException raised while the token is cancelled ends the
                    // loop at once; every other error is counted as a failed attempt.
                    if (e is TaskCanceledException && cancellationToken.IsCancellationRequested)
                    {
                        log.LogError(string.Format("Job id: {0}. File path: {1}. Task was cancelled... ", jobMetaInfo,
                            filePath));
                        throw;
                    }

                    var innerEx = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                    partRequestProcessorManager.LogError(e,
                        string.Format("{0}::Initialize requests. Job id: {1}. File path: {2}. ",
                            downloaderPartRequestProcessorName, jobMetaInfo, filePath));
                    log.LogError(string.Format("Job id: {0}. File path: {1}. Retry count: {2}",
                        jobMetaInfo, filePath, ++retryCount));

                    HandleInitializeRequestsExceptions(e);


                    // With retryCountMaxValue 3, the first two failures sleep and retry, and the
                    // third throws RetryCountExceededException.
                    if (retryCount >= retryCountMaxValue)
                    {
                        var exMessage = string.Format("Job id: {0}. File path: {1}. Retry count exceeded {2}. Error message: {3}",
                            jobMetaInfo, filePath, retryCountMaxValue, innerEx.Message);
                        partRequestProcessorManager.LogError(e, exMessage);
                        throw new RetryCountExceededException(exMessage);
                    }

                    // Blocks the current thread for the throttling interval before the next
                    // attempt.
                    Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                }
                finally
                {
                    s3Client?.Dispose();
                }
            } while (!requestCreated);
        }

        /// <summary>
        /// Final report: PartNumber is derived from fileSize, i.e. the part that holds the end
        /// offset, and the percent is forced to 100.
        /// </summary>
        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {
            progress.ProgressPercent = 100;
            progress.PartSize = partSize;
            progress.PartNumber = FileHelper.GetPartNumber(fileSize, partSize);
            progress.Bucket = bucketName;
            progress.Path = filePath;
            progress.DownloadProgressState = downloadProgressState;
            progress.JobMetaInfo = jobMetaInfo;

            await OnProgressAsync(progress, cancellationToken);
        }

        /// <summary>
        ///     Download file to empty file/directory
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <param name="fileSize">file size</param>
        /// <returns></returns>
        protected override Task CreateStubFile(string filePath, long fileSize)
        {
            // Runs on a worker task: creates the file if it is missing, or deletes and recreates
            // it when its size differs; a file of the right size is left as is, so parts already
            // written survive.
            return Task.Factory.StartNew(() =>
            {
                /*
                 * 1) Файла нет - создариваем требуемого размера
                 * 2) Файл есть - но его размер отличается от требуемого:
                 *      2.1) удаляем файл
                 *      2.2) Создаем файл требуемого размера
                 * 3) Файл есть и он требуемого размера - грузим только части, которые не скачались
                 *
                 */

                lock (lockFile)
                {
                    try
                    {
                        if (!FileHelper.FileExists(filePath))
                            FileHelper.CreateEmptyFile(filePath, fileSize);
                        else if (FileHelper.GetFileSize(filePath) != fileSize)
                        {
                            string tmp;
                            FileHelper.SafeDelete(filePath, out tmp);
                            FileHelper.CreateEmptyFile(filePath, fileSize);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any I/O failure is logged and rethrown as FileCreationException with the
                        // path and size.
                        log.LogError(string.Format(
                            "Error while creating download file stub. Path: {0}. Job id: {1}. Size: {2}. Error message: {3}",
                            filePath, jobMetaInfo, fileSize, e.Message));
                        throw new FileCreationException(
                            string.Format("Error creating file {0}. File size: {1}. Error message: {2}", filePath,
                                fileSize, e.Message));
                    }
                }
            });
        }

        #region Non-public methods

        /// <summary>
        /// Divides End - Start by the seconds taken and by 1024 twice; e.g. range 0–2097151 over 2
        /// seconds gives about 1.0.
        /// </summary>
        private double CalculateSpeedMbytesPerSeconds(GetObjectRequest request, TimeSpan duration)
        {
            return (double)((request.ByteRange.End - request.ByteRange.Start) / duration.TotalSeconds / 1024 / 1024);
        }


        /// <summary>
        ///     Create requests considering parts we already downloaded
        /// </summary>
        /// <returns></returns>
        private async Task CreateRequestsAsync(List<int> downloadedParts, CancellationToken cancellationToken)
        {
            try
            {
                var partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);

                // Size of the trailing short part, or 0 when the file splits evenly or partSize is
                // 0; e.g. fileSize 10 and partSize 4 give 2.
                var lastPartSize = partSize == 0 ? partSize : fileSize % partSize;

                //если часть/несколько частей уже загружены - считаем, что все равно делаем запрос
                //иначе не определим цельность файла
                if (downloadedParts.Any())
                {
                    transferredSize += CalculateAlreadyTransferedPartsSize(downloadedParts, partsCount, partSize,
                        lastPartSize);
                    log.LogWarning(
                        string.Format("Job id: {0}. File path: {1}. {2}::Already downloaded parts: {3}", jobMetaInfo,
                            filePath, nameof(downloaderPartRequestProcessorName), 0),
                        downloadedParts.IEnumerableToString());
                }

                log.LogInfo(string.Format("Job id: {0}. File path: {1}. Transferred size: {2}", jobMetaInfo, filePath,
                    transferredSize));

                log.LogInfo(string.Format(
                    "Job id: {0}. File path: {1}. Begin creation of downloadPartRequests...",
                    jobMetaInfo, filePath)
                );

                // Clears any requests left from an earlier initialization attempt so parts are not
                // queued twice.
                requestsQueue.Clear();


                log.LogInfo(string.Format("Job id: {0}. File path: {1}.      Parts count: {2}", jobMetaInfo, filePath,
                    partsCount));

                for (var i = 1; i <= partsCount; i++)
                {
                    //для последней части - выставляем размер в соответствии с объявленным размером файла
                    var size = partSize;
                    // When the last part is short, only that part gets lastPartSize; e.g. fileSize
                    // 10, partSize 4: parts cover 0–3, 4–7 and 8–9.
                    if (lastPartSize > 0)
                        size = i == partsCount ? lastPartSize : partSize;

                    // Offsets step by the full partSize, so only the last range can be shorter.
                    var offset = (i - 1) * partSize;

                    var getRequest = new GetObjectRequest
                    {
                        BucketName = bucketName,
                        Key = keyName,
                        ByteRange = new ByteRange(offset, offset + size - 1)
                    };

                    // Parts already on disk are not queued; passing them a fresh response with no
                    // stream makes the base HandleResponseAsync do nothing for them.
                    if (!downloadedParts.Contains(i))
                    {
                        requestsQueue.Enqueue(getRequest);
                    }
                    else
                    {
                        await HandleResponseAsync(new GetObjectResponse(), getRequest, cancellationToken);
                    }
                }


                log.LogInfo(string.Format("Job id: {0}. File path: {1}. Total downloadPartRequests count: {2}",
                    jobMetaInfo, filePath, requestsQueue.Count));

                log.LogInfo(string.Format("Job id: {0}. File path: {1}. Parts in queue for downloading : {2}",
                        jobMetaInfo, filePath, 0),
                    requestsQueue.Select(s => string.Format("{0}-{1}", s.ByteRange.Start, s.ByteRange.End))
                        .IEnumerableToString());
            }
            catch (Exception e)
            {
                // Other errors go to HandleCreateRequestExceptions and are then logged without
                // being rethrown here.
                if (e is TaskCanceledException && cancellationToken.IsCancellationRequested)
                {
                    log.LogError(string.Format("Job id: {0}. File path: {1}. Task was cancelled... ", jobMetaInfo,
                        filePath));
                    throw;
                }

                HandleCreateRequestExceptions(e);

                partRequestProcessorManager.LogError(e,
                    string.Format("Initialize requests.Job id: {0}. File path: {1}. ", jobMetaInfo, filePath));
            }
        }

        private long ConvertToSize(ByteRange byteRange)
        {
            // Inclusive range, so the size is End minus Start plus one.
            return byteRange.End - byteRange.Start + 1;
        }

        /// <summary>
        /// Lists keys under the prefix keyName and keeps the one whose key matches exactly, so a
        /// key such as "a.bin.old" is ignored.
        /// </summary>
        private async Task<long> GetFileSizeAsync(CancellationToken cancellationToken)
        {
            //запрашиваем размер
            using (var s3Client = clientCreator.CreateS3ClientWithTimeout((Common.Models.S3Compatible.S3AuthModelBase)authModel, currentTimeout))
            {
                var listObjectsRequest = new ListObjectsRequest
                {
                    BucketName = bucketName,
                    Prefix = keyName
                };
                log.LogInfo(string.Format("Job id: {0}. File path: {1}. Requesting file size from cloud...",
                    jobMetaInfo,
                    filePath));
                var s3Object = (await s3Client.ListObjectsAsync(listObjectsRequest, cancellationToken))?.S3Objects
                    .SingleOrDefault(s => s.Key == keyName);
                // If no exact match is found, S3BucketKeyNotFoundException is thrown, which
                // InitializeRequestsAsync treats as a failed attempt.
                if (s3Object != null)
                {
                    log.LogInfo(
                        string.Format("Job id: {0}. File path: {1}. Requesting file size from cloud...Done.  Size: {2}",
                            jobMetaInfo, filePath, s3Object.Size)
                    );

                    return s3Object.Size;
                }

                throw new S3BucketKeyNotFoundException(string.Format(
                    "Job id: {0}. File path: {1}. File with key '{2}' wasn't found in bucket '{3}'.", jobMetaInfo,
                    filePath, keyName, bucketName));
            }
        }

        #endregion
    }
}
