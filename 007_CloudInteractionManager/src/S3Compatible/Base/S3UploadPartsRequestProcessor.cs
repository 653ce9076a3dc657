/*
 * Uploads one local file to an S3-compatible bucket as a multipart upload, with resume support.
 * The constructor checks the file and fixes the part size. InitializeRequestsAsync validates the
 * target, then starts a new upload or lists the parts already on the server, and queues an
 * UploadPartRequest for each missing part. ExecuteRequestAsync sends a part and starts a stopwatch
 * keyed by the request; HandleResponseAsync stops it, adapts the timeout and accumulates progress.
 * CompleteRequestsAsync sends the collected ETags to finish the upload. Start and completion retry
 * up to retryCountMaxValue times, sleeping between attempts.
 */
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.S3Compatible.Base
{
    public abstract class S3UploadPartsRequestProcessor<TAuthModel, TUploadProgress> :
        PartsRequestProcessor<UploadPartRequest, UploadPartResponse, TUploadProgress>
        where TAuthModel : S3AuthModelBase
        where TUploadProgress : S3UploadProgress, new()
    {
        protected IS3ClientStrategy clientCreator;
        protected IConfiguration configuration;
        /// <summary>
        /// An empty upload id means a new multipart upload is started. Otherwise, the parts already
        /// stored under this id are reused.
        /// </summary>
        protected string uploadId;
        protected string bucketName;
        protected string filePath;
        protected string keyName;
        protected long fileSize;
        /// <summary>
        /// Part boundaries are multiples of this size, so it must stay the same for the whole life
        /// of an upload id.
        /// </summary>
        protected long partSize;
        /// <summary>
        /// This is set when requests are created and is only used in log messages.
        /// </summary>
        protected long partsCount;
        protected long minpartSizeAllowed;
        protected int throttlingRetryTimeoutSec;
        protected string jobMetaInfo;
        protected PartRequestProcessorManager partRequestProcessorManager;
        protected int maxSimultaneousNetConnections;
        protected string uploaderName;
        protected const long MaxPartsPerUploadAllowed = AWSConstants.MaxPartsPerUploadAllowed;
        protected const long MaximumAllowedObjectSize = AWSConstants.AWSMaxObjectSizeAllowed;
        protected long maxpartSizeAllowed = AWSConstants.AWSMaxUploadpartSize;

        protected override int MaxSimultaneousNetConnections => maxSimultaneousNetConnections;

        protected abstract Task ValidateFilePathAndBucketsAsync(IAmazonS3 client, string filePath, string bucketName, CancellationToken cancellationToken);
        protected abstract void HandleCompleteRequestException(Exception e);
        protected abstract void HandleInitializeRequestException(Exception e);

        protected S3UploadPartsRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator, TAuthModel authModel,
            ILog log, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec, string uploaderName, S3UploadAdditionalParameters uploadParameters)
            : base(configuration, authModel, log)
        {
            this.clientCreator = clientCreator;
            this.configuration = configuration;

            partRequestProcessorManager = new PartRequestProcessorManager(log);
            // A nonzero saved part size is kept when resuming, because already uploaded parts were
            // cut at the old boundaries. A fresh size is computed when the upload id is empty or
            // the saved size is zero.
            uploadId = uploadParameters == null ? string.Empty : uploadParameters.UploadId;
            this.uploaderName = uploaderName;
            filePath = uploadParameters.FilePath;
            bucketName = authModel.Bucket;
            minpartSizeAllowed = minPartSizeAllowed;
            jobMetaInfo = uploadParameters.JobMetaInfo;
            this.maxSimultaneousNetConnections = maxSimultaneousNetConnections;
            this.throttlingRetryTimeoutSec = throttlingRetryTimeoutSec;
            // The file must exist before its name and size are read below.
            if (!FileHelper.FileExists(filePath))
            {
                throw new FileNotFoundException($"File '{filePath}' not found.");
            }

            // The object key is the file name taken from the path.
            keyName = keyName = FileHelper.GetFileName(filePath);
            fileSize = FileHelper.GetFileSize(filePath);

            if (string.IsNullOrEmpty(uploadId) || uploadParameters.PartSize == 0)
            {
                // The configured minimum is passed as the proposed part size, so it wins unless
                // the file is too large for the part-count limit at that size.
                partSize = partRequestProcessorManager.CalculateDesiredPartSize(fileSize, minPartSizeAllowed, MaxPartsPerUploadAllowed, maxpartSizeAllowed,
                    MaximumAllowedObjectSize);
                log.LogWarning($"Job id: {jobMetaInfo}. File path: {filePath}. Calculated desired part size: {partSize}, " +
                               $"desired network connections: {maxSimultaneousNetConnections}");
            }
            else
            {
                partSize = uploadParameters.PartSize;
            }
        }

        protected override Task<UploadPartResponse> ExecuteRequestAsync(UploadPartRequest request, CancellationToken cancellationToken)
        {
            IAmazonS3 s3Client = null;
            try
            {
                // A new client is made for each part using the current timeout, so a timeout
                // changed by HandleResponseAsync applies from the next part on.
                s3Client = clientCreator.CreateS3ClientWithTimeout((S3AuthModelBase)authModel, currentTimeout);

                var result = s3Client.UploadPartAsync(request, cancellationToken);
                // The stopwatch is stored under the request object, and HandleResponseAsync looks
                // it up with the same object.
                stopwatches[request] = new Stopwatch();
                stopwatches[request].Start();

                return result;
            }
            finally
            {
                s3Client?.Dispose();
            }
        }

        protected override async Task HandleResponseAsync(UploadPartResponse response, UploadPartRequest parentRequest, CancellationToken cancellationToken)
        {
            try
            {
                // A null parent request marks a part found already uploaded during resume. Such
                // parts have no stopwatch, so timing and timeout adaptation are skipped.
                if (parentRequest != null)
                {
                    stopwatches[parentRequest].Stop();
                    TimeSpan timeSpan = stopwatches[parentRequest].Elapsed;
                    // The next timeout follows the part's measured duration: at least the default,
                    // and at most the per-request maximum.
                    currentTimeout = partRequestProcessorManager.CalculateTimeSpan(timeSpan, defaultTimeoutPerRequest,
                        maxAllowedTimeSpanPerRequest.TotalMilliseconds);
                    // The stopwatch is removed so the dictionary does not keep finished requests.
                    stopwatches.Remove(parentRequest);
                    var speed = PartRequestProcessorHelper.CalculateSpeedMbytesPerSeconds(parentRequest.PartSize, timeSpan);

                    log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. {uploaderName}::Current timeout: {currentTimeout}");
                    log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. UploadId: {uploadId}." +
                                $" Upload of part {response.PartNumber} takes {timeSpan}. Speed: {speed} Mb/s");
                }

                responses.Add(response);
                // The length comes from partLengths, which CreateRequestsAsync fills for every
                // part number. Therefore a response can be handled only after requests have been
                // created.
                transferredSize += partLengths[response.PartNumber];
                // Progress is scaled to 99 so that only a successful completion reports 100. For
                // example, 50 MB of 200 MB gives 24.75, reported as 24.
                totalProgress = Math.Round(((double)transferredSize / (double)fileSize) * 99, 2);

                log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Transferred size: {transferredSize}");

                progress.PartNumber = response.PartNumber;
                progress.Progress = (long)totalProgress;
                progress.Path = filePath;
                progress.UploadId = uploadId;
                progress.Bucket = bucketName;
                progress.IsCancelled = false;
                progress.ChunkSize = partSize;
                progress.JobMetaInfo = jobMetaInfo;

                LogProgress(nameof(HandleResponseAsync), progress);

                await OnProgressAsync(progress, cancellationToken);
                processedPartsCount++;
                log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Processed parts count: {processedPartsCount} / {partsCount}");
            }
            catch (Exception e)
            {
                // Missing-bucket and missing-file errors are rethrown. Any other error is logged
                // and swallowed, so the remaining parts go on.
                if (e is S3BucketNotFoundException || e is FileNotFoundException)
                {
                    throw;
                }

                LogError(e, $"{this.uploaderName}::HandleResponseAsync.");
            }
        }

        private void LogProgress(string methodName, TUploadProgress uploadProgress)
        {
            log.LogInfo($"S3UploadPartsRequestProcessor ::Method: {methodName} :: JobId: {uploadProgress.JobMetaInfo}, path: {uploadProgress.Path}, part number: {uploadProgress.PartNumber}," +
                             $"progress: {uploadProgress.Progress}, is error: {uploadProgress.IsError}, error code: {uploadProgress.ErrorCode}," +
                             $"error message: {uploadProgress.ErrorMessage}");
        }

        protected override async Task InitializeRequestsAsync(CancellationToken cancellationToken)
        {
            log.LogInfo($"{this.uploaderName}:: Job id: {jobMetaInfo}. File path: {filePath}. Uploading started.");

            var requestCreated = false;
            int retryCount = 0;

            var initiateRequest = new InitiateMultipartUploadRequest
            {
                BucketName = bucketName,
                Key = keyName,
                ServerSideEncryptionMethod = ServerSideEncryptionMethod.None
            };

            // One client is shared by every attempt of the loop below.
            var s3Client = clientCreator.CreateS3Client((S3AuthModelBase)authModel);
            
            do
            {
                try
                {
                    log.LogInfo($"{nameof(InitializeRequestsAsync)}:: ValidateFilePathAndBucketsAsync method for file: {filePath}, jobId: {jobMetaInfo} started, timeout: {currentTimeout.Minutes} min");
                    await ValidateFilePathAndBucketsAsync(s3Client, filePath, bucketName, cancellationToken);
                    log.LogInfo($"FilePath and bucket name are valid. Path: {filePath}. Bucket: {bucketName}. Job id: {jobMetaInfo}");
                    List<PartDetail> parts = new List<PartDetail>();
                    
                    // After a successful initiation the new id is kept in uploadId. A later retry
                    // in this loop therefore takes the resume path and lists the parts instead of
                    // starting another upload.
                    if (string.IsNullOrEmpty(uploadId))
                    {
                        log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Upload id is not specified. Begin initiation of multiple uploads");
                        var response = await s3Client.InitiateMultipartUploadAsync(initiateRequest, cancellationToken);
                        uploadId = response.UploadId;
                    }
                    else
                    {
                        log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Upload will be continued, using Upload id: {uploadId}");
                        parts = await PartRequestProcessorHelper.GetAlreadyUploadedParts(clientCreator, (S3AuthModelBase)authModel, uploadId, keyName, cancellationToken);
                    }

                    await CreateRequestsAsync(parts, cancellationToken);
                    requestCreated = true;
                }
                catch (Exception e)
                {
                    var innerMostEx = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

                    LogError(e, $"Job id: {jobMetaInfo}. File path: {filePath}. {this.uploaderName}::Initialize request");
                    log.LogError($"Job id: {jobMetaInfo}. File path: {filePath}. Retry count: {++retryCount}");

                    // The derived handler runs before the cancellation and retry-limit checks, so
                    // it can throw its own exception first.
                    HandleInitializeRequestException(e);

                    // Cancellation is rethrown at once and is not retried.
                    if (e is TaskCanceledException)
                    {
                        LogError(e, $"Job id: {jobMetaInfo}. File path: {filePath}. Task was cancelled... ");
                        throw;
                    }

                    if (retryCount >= retryCountMaxValue)
                    {
                        string message = $"Job id: {jobMetaInfo}. File path: {filePath}. Retry count exceeded {retryCountMaxValue}. Error message: {innerMostEx.Message}";
                        LogError(e, message);
                        throw new RetryCountExceededException(message);
                    }

                    // Thread.Sleep blocks the calling thread for the throttling delay; it does not
                    // yield as an awaited delay would.
                    Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                }
            } while (!requestCreated);

            s3Client.Dispose();
        }

        protected override async Task CompleteRequestsAsync(CancellationToken cancellationToken)
        {
            IAmazonS3 s3Client = null;
            var multipleUploadCompleted = false;
            var retryCount = 0;
            
            do
            {
                try
                {
                    log.LogInfo($"S3UploadPartsRequestProcessor::{nameof(CompleteRequestsAsync)} method started. File {filePath}" +
                                    $", jobid: {jobMetaInfo}, timeout: {currentTimeout.Minutes} min");
                    // A new client is made for each attempt and disposed in the finally block,
                    // whether the attempt succeeded or failed.
                    s3Client = clientCreator.CreateS3Client((S3AuthModelBase)authModel);
                    await ValidateFilePathAndBucketsAsync(s3Client, filePath, bucketName, cancellationToken);

                    var request = new CompleteMultipartUploadRequest
                    {
                        BucketName = bucketName,
                        Key = keyName,
                        UploadId = uploadId,
                    };
                    // The ETags come from every handled response, including parts that were found
                    // already uploaded during resume.
                    request.AddPartETags(responses);
                    log.LogInfo("S3UploadPartsRequestProcessor::CompleteRequestsAsync added eTag. Completion started. File " + filePath + ", jobid: " + jobMetaInfo);
                    await s3Client.CompleteMultipartUploadAsync(request, cancellationToken);
                    log.LogInfo("S3UploadPartsRequestProcessor::CompleteRequestsAsync added eTag. Completion finished. File " + filePath + ", jobid: " + jobMetaInfo);

                    // Progress is set to 100 only after the server has accepted the completion.
                    progress.Progress = 100;
                    progress.Bucket = bucketName;
                    progress.Path = filePath;
                    progress.UploadId = uploadId;
                    progress.IsCancelled = false;
                    progress.IsError = false;
                    progress.JobMetaInfo = jobMetaInfo;
                    LogProgress(nameof(CompleteRequestsAsync), progress);

                    await OnProgressAsync(progress, cancellationToken);
                    multipleUploadCompleted = true;
                }
                catch (Exception e)
                {
                    var innerMostEx = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

                    LogError(e, $"Job id: {jobMetaInfo}. File path: {filePath}. {this.uploaderName}::Complete request ");
                    log.LogError($"Job id: {jobMetaInfo}. File path: {filePath}. Retry count: {++retryCount}");

                    HandleCompleteRequestException(e);

                    if (retryCount >= retryCountMaxValue)
                    {
                        string message = $"Job id: {jobMetaInfo}. File path: {filePath}. Retry count exceeded {retryCountMaxValue}. Error message: {innerMostEx.Message}";
                        LogError(e, message);
                        throw new RetryCountExceededException(message);
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));
                    // The continue jumps to the loop condition, which is still false, so another
                    // attempt follows the finally block.
                    continue;
                }
                finally
                {
                    s3Client?.Dispose();
                }
            } while (!multipleUploadCompleted);
        }

        private async Task CreateRequestsAsync(List<PartDetail> parts, CancellationToken cancellationToken)
        {
            try
            {
                log.LogWarning($"Job id: {jobMetaInfo}. File path: {filePath}. " +
                               $"Already uploaded parts: {0}", StringHelper.IEnumerableToString(parts.Select(s => s.PartNumber), ", "));
                log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Begin creation of uploadPartRequests...");
                // The queue is cleared so that a retried initialization does not queue the same
                // parts twice.
                requestsQueue.Clear();
                partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);
                log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Parts count: {partsCount}. Part size: {partSize}");
                // A nonzero remainder means the last part is shorter. For example, a 12 MB file
                // with 5 MB parts gives 2 MB, so the parts are 5, 5 and 2 MB at positions 0, 5 and
                // 10 MB.
                long lastPartSize = fileSize % partSize;

                for (int i = 1; i <= partsCount; i++)
                {
                    long currentPartSize = partSize;

                    if (lastPartSize > 0)
                    {
                        if (i == partsCount)
                        {
                            currentPartSize = lastPartSize;
                        }
                        else
                        {
                            currentPartSize = partSize;
                        }
                    }

                    // Multiplying by the long part size keeps the position in 64 bits, so large
                    // files do not overflow int.
                    long filePosition = (i - 1) * partSize;

                    // The length is recorded for every part, queued or not, because
                    // HandleResponseAsync adds it to the transferred size.
                    partLengths[i] = currentPartSize;
                    // SingleOrDefault throws if the part list holds two entries with the same
                    // number; the catch below logs that error.
                    var partDetail = parts.SingleOrDefault(p => p.PartNumber == i);

                    if (partDetail == null)
                    {
                        // If we have not found already processed parts, we should create request
                        var uploadPartRequest = new UploadPartRequest()
                        {
                            BucketName = bucketName,
                            Key = keyName,
                            UploadId = uploadId,
                            PartNumber = i,
                            PartSize = currentPartSize,
                            FilePosition = filePosition,
                            FilePath = filePath,
                            UseChunkEncoding = false
                        };

                        requestsQueue.Enqueue(uploadPartRequest);
                    }
                    else
                    {
                        // If this part was already processed, we should mark it with already processed part number and continue processing
                        var uploadPartResponse = new UploadPartResponse
                        {
                            PartNumber = partDetail.PartNumber,
                            ETag = partDetail.ETag
                        };

                        // An already stored part is fed through HandleResponseAsync with no parent
                        // request. This adds its ETag to the responses and its length to the
                        // progress without uploading it again.
                        await HandleResponseAsync(uploadPartResponse, null, cancellationToken);
                    }
                }

                log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Total uploadPartRequests count: {requestsQueue.Count}");
                log.LogInfo($"Job id: {jobMetaInfo}. File path: {filePath}. Parts in queue for uploading : {0}", StringHelper.IEnumerableToString(requestsQueue.Select(s => s.PartNumber), ", "));
            }
            catch (Exception e)
            {
                log.LogError($"Job id: {jobMetaInfo}. File path: {filePath}. CreateRequestsAsync error occured. Message: {e.Message}");
            }
        }

        protected void LogError(Exception e, string operationName)
        {
            // Only the innermost exception's message is logged, tagged with the job and file path.
            var innerMostEx = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            log.LogError($"{operationName} failed. Job id: {jobMetaInfo}. File path: {filePath}. Error message: {innerMostEx.Message}");
        }
    }
}
