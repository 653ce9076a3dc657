/*
 * Keeps the shared bookkeeping for S3-style uploads, while derived uploaders fill in the generic
 * types and abstract members. Each progress event goes through UploadProgressChangedHandler, which
 * turns it into a TResponse and appends it, under queueLocker, to the outputQueue list for its
 * file path. The two progress getters copy those lists out and then clear them, so each response
 * is handed out once. Cancellations and failures also become progress objects and travel through
 * the same handler. CanUploadRequestBeAdded checks a resumed request by listing the open multipart
 * uploads and matching the request's upload id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.S3.Model;
using CloudInteractionManager;
using CloudInteractionManager.S3Compatible;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;

namespace S3GenericCloudReplicatorLogic
{
    /// <summary>
    /// Logic of interaction with byod cloud storages
    /// </summary>
    public abstract class S3ReplicationItemsUploader<TAuthModel, TUploadProgress, TResponse, TUploadAdditionalParameters> :
        GenericReplicationItemsUploader
        where TAuthModel : S3AuthModelBase
        where TUploadProgress : S3UploadProgress, new()
        where TResponse : S3ReplicationItemUploadResponse, new()
        where TUploadAdditionalParameters : S3UploadAdditionalParameters, new()
    {
        /// <summary>
        /// Used by CanUploadRequestBeAdded to list multipart uploads; a null value there ends in
        /// the Error result, because the catch block handles it.
        /// </summary>
        protected IS3Operations s3Operations;
        /// <summary>
        /// Cached once in the constructor and used as the prefix of log lines.
        /// </summary>
        protected string UploaderTypeName;

        protected S3ReplicationItemsUploader(ICloudReplicatorResolver resolver, ILog logger, string replicatorName)
            : base(resolver, logger, replicatorName)
        {
            // This virtual call runs before the derived constructor body, so an override must not
            // depend on state that the derived constructor sets.
            UploaderTypeName = GetUploaderTypeName();
        }

        protected abstract string GetUploaderTypeName();

        /// <summary>
        /// Receives FailRequest as the callback, so a derived class can decide how an
        /// AggregateException is reported and still put the error on the shared queue.
        /// </summary>
        protected abstract void HandleUploadExceptionAndFailRequest(ReplicationItemUploadRequest request,
            AggregateException e, Action<ReplicationItemUploadRequest, Exception, string> failRequest);

        protected override abstract void LogError(Exception e);

        /// <summary>
        ///  Do we need to call "add request to upload" 
        /// </summary>
        /// <param name="request">Request to upload</param>
        /// <param name="error">Error</param>
        /// <returns>True - continue;False -do not</returns>
        public override UploadAdditionCheckResult CanUploadRequestBeAdded(ReplicationItemUploadRequest request,
            out string error, System.Threading.CancellationToken token)
        {
            var result = S3UploadRequestCheckResult.Ok;
            error = null;

            try
            {
                // A wrong settings type throws here and is caught below, which gives the Error
                // result with this message.
                if (!(request.AuthenticationSettings is TAuthModel))
                {
                    throw new Exception("AuthenticationSettings are supposed to be of TAuthModel type");
                }

                // Blocking on Result wraps failures in an AggregateException; the catch therefore
                // looks at the innermost exception as well. The result is Ok only when an open
                // upload has exactly this request's UploadId.
                result = s3Operations.GetListOfMultipartUploadsAsync((TAuthModel) request.AuthenticationSettings, token).Result
                    .Any(u => u.UploadId == request.UploadId)
                    ? S3UploadRequestCheckResult.Ok
                    : S3UploadRequestCheckResult.UploadIdDoesNotExist;
            }
            catch (Exception e)
            {
                // If the exception has an inner exception, the message is taken from the innermost
                // one.
                var innerEx = e.GetInnerMostExceptionOrSelf();

                // A lost connection is checked first, so it wins even when the inner exception is
                // a cancellation.
                if (e.DetectConnectionLostException())
                {
                    result = S3UploadRequestCheckResult.NoInternetConnection;
                }
                else if (e is TaskCanceledException || innerEx is TaskCanceledException)
                {
                    result = S3UploadRequestCheckResult.Cancelled;
                }
                else
                {
                    result = S3UploadRequestCheckResult.Error;
                }

                error = innerEx.Message;
            }

            logger.LogInfo($"{nameof(CanUploadRequestBeAdded)}. Path: {request.FilePath}. Upload id: {request.UploadId}. Result: {result}");

            // Code holds the enum's integer value, so callers compare against
            // S3UploadRequestCheckResult values.
            return new UploadAdditionCheckResult
            {
                Code = (int) result,
                Information = error
            };
        }

        public override Dictionary<string, BaseReplicationItemUploadResponse> GetReplicationItemsProgress()
        {
            var ret = new Dictionary<string, BaseReplicationItemUploadResponse>();

            try
            {
                lock (queueLocker)
                {
                    foreach (var responseQueue in outputQueue)
                    {
                        // The highest UploadProgress wins, for example 50 out of 10, 50 and 30.
                        // OrderBy is stable, so among equal values the one queued last is chosen.
                        // An empty list would make Last throw, and the catch would then skip the
                        // Clear.
                        var lastResponse = responseQueue.Value.OrderBy(e => e.UploadProgress).Last();

                        // A fresh copy of the fields is returned rather than the queued object.
                        ret[responseQueue.Key] = new TResponse
                        {
                            ChunkSize = lastResponse.ChunkSize,
                            FilePath = lastResponse.FilePath,
                            UploadId = lastResponse.UploadId,
                            UploadProgress = lastResponse.UploadProgress,
                            IsCancelled = lastResponse.IsCancelled,
                            IsError = lastResponse.IsError,
                            ErrorMessage = lastResponse.ErrorMessage,
                            JobMetaInfo = lastResponse.JobMetaInfo
                        };
                    }

                    // Clearing drains the shared queue, so whichever of the two getters runs first
                    // takes the pending responses and the other sees none.
                    outputQueue.Clear();
                }

                // Nothing is logged when no path had queued responses.
                if (ret.Any())
                {
                    logger.LogInfo($"{UploaderTypeName}::{nameof(GetReplicationItemsProgress)} - {ret.Count} responses found");
                }
            }
            catch (Exception e)
            {
                // An exception is only logged, and whatever was collected before it is still
                // returned.
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }

            return ret;
        }

        public override Dictionary<string, List<BaseReplicationItemUploadResponse>> GetAllReplicationItemsProgresses()
        {
            var ret = new Dictionary<string, List<BaseReplicationItemUploadResponse>>();

            try
            {
                lock (queueLocker)
                {
                    foreach (var responseQueue in outputQueue)
                    {
                        // Unlike GetReplicationItemsProgress, this keeps every queued response for
                        // a path, in the order it was added.
                        var queueItems = new List<BaseReplicationItemUploadResponse>();

                        foreach (var uploadResponse in responseQueue.Value)
                        {
                            queueItems.Add(new TResponse
                            {
                                ChunkSize = uploadResponse.ChunkSize,
                                FilePath = uploadResponse.FilePath,
                                UploadId = uploadResponse.UploadId,
                                UploadProgress = uploadResponse.UploadProgress,
                                IsCancelled = uploadResponse.IsCancelled,
                                IsError = uploadResponse.IsError,
                                ErrorMessage = uploadResponse.ErrorMessage,
                                JobMetaInfo = uploadResponse.JobMetaInfo
                            });
                        }

                        ret[responseQueue.Key] = queueItems;
                    }

                    outputQueue.Clear();
                }

                if (ret.Any())
                {
                    logger.LogInfo($"{UploaderTypeName}::{nameof(GetReplicationItemsProgress)} - {ret.Count} responses found");
                }
            }
            catch (Exception e)
            {
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Tier change requests are accepted and ignored by this uploader.
        /// </summary>
        public override void ChangeAccessTier(IList<ReplicationItemChangeTierRequest> items,
            string tierName)
        {
        }

        protected override void UploadProgressChangedHandler(ReplicationItemUploadEventArgs p)
        {
            // Any event that is not a TUploadProgress throws InvalidCastException here.
            var progress = (TUploadProgress)p;

            // The same lock guards the getters, so adding a response cannot interleave with their
            // copy-and-clear.
            lock (queueLocker)
            {
                logger.LogInfo(
                    UploaderTypeName + "::UploadProgressChangedHandler" +
                    $" - UploadId: {progress.UploadId}" +
                    $", Upload job id: {progress.JobMetaInfo}" +
                    $", {$" Progress: {progress.Progress}"}" +
                    $", Bucket: {progress.Bucket}" +
                    $", FilePath: {progress.Path}" +
                    $", {$"Part number: {progress.PartNumber}"}" +
                    $",{$" Chunk size: {progress.ChunkSize}"}" +
                    $",{$" IsError: {progress.IsError}"}" +
                    $",{$" IsCancelled: {progress.IsCancelled}"}");

                var response = new TResponse
                {
                    ChunkSize = progress.ChunkSize,
                    UploadType = progress.UploadType,
                    FilePath = progress.Path,
                    UploadId = progress.UploadId,
                    UploadProgress = progress.Progress,
                    IsCancelled = progress.IsCancelled,
                    IsError = progress.IsError,
                    ErrorMessage = progress.ErrorMessage,
                    JobMetaInfo = progress.JobMetaInfo
                };

                // The first event for a path creates that path's list; later events append to it.
                if (!outputQueue.ContainsKey(progress.Path))
                {
                    outputQueue[progress.Path] = new List<BaseReplicationItemUploadResponse>();
                }

                outputQueue[progress.Path].Add(response);
            }
        }

        protected override void UploadExceptionFilter(IEnumerable<ReplicationItemUploadRequest> requests, ReplicationItemUploadRequest request, Exception e)
        {
            var innerEx = e.GetInnerMostExceptionOrSelf();

            // This also matches TaskCanceledException, which derives from
            // OperationCanceledException.
            if (e is OperationCanceledException ex)
            {
                LogTaskCancelled(ex);

                // A cancellation marks every request in the batch as cancelled, not only the one
                // that failed.
                requests.ForEachWithIndex((r, i) =>
                {
                    var progress = new TUploadProgress
                    {
                        Path = r.FilePath,
                        IsCancelled = true,
                        JobMetaInfo = r.JobMetaInfo
                    };

                    UploadProgressChangedHandler(progress);
                });
            }
            else if (e is AggregateException agrEx)
            {
                // Aggregate failures are left to the derived class, which gets FailRequest to
                // report the error.
                HandleUploadExceptionAndFailRequest(request, agrEx, FailRequest);
            }
            else
            {
                // Any other exception fails only this request and reports the innermost message.
                FailRequest(request, e, innerEx.Message);
            }
        }

        protected override bool CheckIfContinueUploadNeeded(List<ReplicationItemUploadRequest> requests)
        {
            // True when at least one request already has an upload id, meaning an existing
            // multipart upload is resumed; null and empty ids both count as new.
            return requests.Any(s => !string.IsNullOrEmpty(s.UploadId));
        }

        protected override List<UploadAdditionalParameters> GetUploadAdditionalParameters(List<ReplicationItemUploadRequest> uploadRequests)
        {
            // One parameter object is built per request, in the same order, carrying the part size
            // and already uploaded part numbers so the upload can resume.
            return new List<UploadAdditionalParameters>(
                uploadRequests.Select(request => new TUploadAdditionalParameters
                {
                    PartSize = request.PartSize,
                    UploadId = request.UploadId,
                    JobMetaInfo = request.JobMetaInfo,
                    FilePath = request.FilePath,
                    UploadedParts = request.UploadedPartsNumbers
                }).ToList<UploadAdditionalParameters>());
        }

        /// <summary>
        /// Logs the exception first, then queues an error progress for the request's path so that
        /// the progress getters report the failure.
        /// </summary>
        private void FailRequest(ReplicationItemUploadRequest r, Exception e, string errorMessage)
        {
            LogError(e);

            UploadProgressChangedHandler(new TUploadProgress
            {
                Path = r.FilePath,
                IsError = true,
                ErrorMessage = errorMessage,
                JobMetaInfo = r.JobMetaInfo
            });
        }
    }
}
