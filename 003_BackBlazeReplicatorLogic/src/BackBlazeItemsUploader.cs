/*
 * Supplies the cloud-specific parts of the generic upload pipeline. Progress events from the
 * operations layer become responses, which are appended under queueLocker to per-path lists in
 * outputQueue. The two progress readers drain those lists: one keeps only the highest-progress
 * response per path, and the other returns them all. Before a request is added again, its UploadId
 * is checked against the bucket's unfinished large files. On failure, cancellation marks the whole
 * batch as cancelled, while other errors mark only the failing request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using CloudInteractionManager.BackBlaze;
using CloudInteractionManager.BackBlaze.Exceptions;
using CloudInteractionManager.BackBlaze.Interfaces;
using Common.EventArgs;
using Common.Interfaces;
using Common.Models.BackBlaze;
using DataAccessLayer.Entities;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;
using Common.Helpers;
using Common.Models;
using Microsoft.Extensions.Primitives;

namespace BackBlazeReplicatorLogic
{
    public class BackBlazeItemsUploader : GenericReplicationItemsUploader
    {
        private IBackBlazeOperations backBlazeOperations;
        public BackBlazeItemsUploader(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "BackBlazeReplicator")
        {
            // The operations service is resolved under the same name that is passed to the base,
            // and it is used only by CanUploadRequestBeAdded.
            this.backBlazeOperations = resolver.GetServiceByName<IBackBlazeOperations>("BackBlazeReplicator");
        }

        public override Dictionary<string, BaseReplicationItemUploadResponse> GetReplicationItemsProgress()
        {
            Dictionary<string, BaseReplicationItemUploadResponse> result = new Dictionary<string, BaseReplicationItemUploadResponse>();
            try
            {
                lock (queueLocker)
                {
                    foreach (var path in outputQueue)
                    {
                        // OrderBy is stable, so Last picks the highest UploadProgress and, among
                        // ties, the one added last; for example, progresses 10, 40, 25 yield the
                        // response with 40.
                        BaseReplicationItemUploadResponse maxProgress = path.Value.OrderBy(e => e.UploadProgress).Last();
                        result[path.Key] = new BackBlazeReplicationItemUploadResponse
                        {
                            ChunkSize = maxProgress.ChunkSize,
                            FilePath = maxProgress.FilePath,
                            UploadId = maxProgress.UploadId,
                            UploadProgress = maxProgress.UploadProgress,
                            IsCancelled = maxProgress.IsCancelled,
                            IsError = maxProgress.IsError,
                            ErrorMessage = maxProgress.ErrorMessage,
                            JobMetaInfo = maxProgress.JobMetaInfo
                        };
                    }
                    // Draining the queue means each response is returned once; a later call sees
                    // only the responses added since.
                    outputQueue.Clear();
                }
                if (result.Any())
                {
                    logger.LogInfo($"{nameof(BackBlazeItemsUploader)}::{nameof(GetReplicationItemsProgress)} - {result.Count} " +
                        $"responses found");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged, not rethrown, and whatever was collected so far is
                // returned.
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }

            return result;
        }

        public override Dictionary<string, List<BaseReplicationItemUploadResponse>> GetAllReplicationItemsProgresses()
        {
            Dictionary<string, List<BaseReplicationItemUploadResponse>> result =
                new Dictionary<string, List<BaseReplicationItemUploadResponse>>();

            try
            {
                lock (queueLocker)
                {
                    // Same draining as above, except that every response for a path is copied in
                    // arrival order instead of only the highest one.
                    foreach (var path in outputQueue)
                    {
                        var itemResponses = new List<BaseReplicationItemUploadResponse>();
                        foreach (var q in path.Value)
                        {
                            itemResponses.Add(new BackBlazeReplicationItemUploadResponse
                            {
                                ChunkSize = q.ChunkSize,
                                FilePath = q.FilePath,
                                UploadId = q.UploadId,
                                UploadProgress = q.UploadProgress,
                                IsCancelled = q.IsCancelled,
                                IsError = q.IsError,
                                ErrorMessage = q.ErrorMessage,
                                JobMetaInfo = q.JobMetaInfo
                            });
                        }
                        result[path.Key] = itemResponses;
                    }
                    outputQueue.Clear();
                }
                if (result.Any())
                {
                    logger.LogInfo($"{nameof(BackBlazeItemsUploader)}::{nameof(GetReplicationItemsProgress)} - {result.Count} " +
                        $"responses found");
                }
            }
            catch (Exception e)
            {
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }

            return result;
        }

        public override void ChangeAccessTier(IList<ReplicationItemChangeTierRequest> items, string tierName)
        {
            //do nothing
        }

        public override UploadAdditionCheckResult CanUploadRequestBeAdded(
            ReplicationItemUploadRequest request,
            out string error,
            System.Threading.CancellationToken token)
        {
            BackBlazeUploadRequestCheckResult result = BackBlazeUploadRequestCheckResult.Ok;
            error = null;
            try
            {
                // A wrong credential type is thrown inside the try block, so it comes out as Error
                // with that exception's message rather than escaping the method.
                var authModel = request.AuthenticationSettings;
                if (!(authModel is BackBlazeAuthModel))
                {
                    throw new Exception("AuthenticationSettings are supposed to be of BackBlazeAuthModel type");
                }

                // Blocking on Result wraps failures in AggregateException, which is why the catch
                // block works with the innermost exception.
                var listOfUncompletedLargeFiles = backBlazeOperations.GetListOfUnfinishedLargeFiles((BackBlazeAuthModel)authModel, token).Result;
                var unfinishedLargeFileItems = listOfUncompletedLargeFiles.Files;

                // The result is Ok only when some unfinished large file in the bucket has a FileId
                // equal to the request's UploadId. For example, UploadId abc with no file abc
                // listed gives Error.
                result = unfinishedLargeFileItems.Any(u => u.FileId == request.UploadId)
                    ? BackBlazeUploadRequestCheckResult.Ok
                    : BackBlazeUploadRequestCheckResult.Error;
            }
            catch (Exception e)
            {
                // Checks run in order: a connection error as the innermost exception gives
                // NoInternetConnection, a task cancellation at the top or innermost level gives
                // Cancelled, and anything else gives Error. The error text is the innermost
                // exception's message.
                var innerMost = e.GetInnerMostExceptionOrSelf();
                if (innerMost is BackBlazeServerConnectionErrorException)
                {
                    result = BackBlazeUploadRequestCheckResult.NoInternetConnection;
                }
                else if (e is TaskCanceledException || innerMost is TaskCanceledException)
                {
                    result = BackBlazeUploadRequestCheckResult.Cancelled;
                }
                else
                {
                    result = BackBlazeUploadRequestCheckResult.Error;
                }

                error = innerMost.Message;
            }

            logger.LogInfo($"{nameof(CanUploadRequestBeAdded)}. Path: {request.FilePath}. Upload id: {request.UploadId}. Result: {result}");
            // The enum value is cast to int for the generic result, and Information stays null
            // when no exception occurred.
            return new UploadAdditionCheckResult
            {
                Code = (int)result,
                Information = error
            };
        }

        protected override void UploadProgressChangedHandler(ReplicationItemUploadEventArgs p)
        {
            // The cast throws for any other event type. The lock covers both the log and the
            // append, so the responses for one path keep their arrival order.
            var progress = (BackBlazeUploadProgress)p;
            lock (queueLocker)
            {
                logger.LogInfo($"{nameof(BackBlazeItemsUploader)}::{nameof(UploadProgressChangedHandler)} - " +
                    $"FileId: {progress.FileId}," +
                    $" Progress: {progress.Progress}, " +
                    $"Bucket: {progress.Bucket}, " +
                    $"FilePath: {progress.Path}, " +
                    $"Part number: {progress.PartNumber}," +
                    $" Chunk size: {progress.ContentLength}," +
                    $" IsError: {progress.IsError}," +
                    $" IsCancelled: {progress.IsCancelled}" +
                    $" JobMetaInfo: {progress.JobMetaInfo}");

                var uploadResponse = new BackBlazeReplicationItemUploadResponse
                {
                    ChunkSize = progress.ContentLength,
                    FilePath = progress.Path,
                    UploadId = progress.FileId,
                    UploadProgress = progress.Progress,
                    IsCancelled = progress.IsCancelled,
                    IsError = progress.IsError,
                    ErrorMessage = progress.ErrorMessage,
                    JobMetaInfo = progress.JobMetaInfo
                };

                // A list is created on the first event for its path and gets a response at once,
                // so a list created here is never empty when Last reads it in
                // GetReplicationItemsProgress.
                if (!outputQueue.ContainsKey(progress.Path))
                {
                    outputQueue[progress.Path] = new List<BaseReplicationItemUploadResponse>();
                }

                outputQueue[progress.Path].Add(uploadResponse);
            }
        }

        protected override void UploadExceptionFilter(
            IEnumerable<ReplicationItemUploadRequest> requests,
            ReplicationItemUploadRequest request,
            Exception e)
        {
            // This branch includes TaskCanceledException. Every request in the batch gets a
            // cancelled response keyed by its FilePath, with no error message.
            if (e is OperationCanceledException)
            {
                LogTaskCancelled(e as OperationCanceledException);
                requests.ForEachWithIndex((r, i) =>
                {
                    UploadProgressChangedHandler(new BackBlazeUploadProgress { Path = r.FilePath, IsCancelled=true, JobMetaInfo = r.JobMetaInfo });
                });
                return;
            }

            // Otherwise only the failing request is marked as an error, carrying the top-level
            // exception's message.
            LogError(e);

            UploadProgressChangedHandler(new BackBlazeUploadProgress { Path = request.FilePath, IsError = true, ErrorMessage = e.Message, JobMetaInfo = request.JobMetaInfo });
        }

        protected override bool CheckIfContinueUploadNeeded(List<ReplicationItemUploadRequest> requests)
        {
            // Returns true when at least one request carries an UploadId, the identifier that
            // CanUploadRequestBeAdded matches against unfinished large files; an empty list gives
            // false.
            return requests.Any(s => !string.IsNullOrEmpty(s.UploadId));
        }

        protected override List<UploadAdditionalParameters> GetUploadAdditionalParameters(List<ReplicationItemUploadRequest> uploadRequests)
        {
            // Cast is needed because a list of the derived parameter type cannot be assigned to a
            // list of the base type. The output keeps the order of the requests.
            return uploadRequests.Select(uploadRequest => new BackBlazeUploadAdditionalParameters
            {
                UploadId = uploadRequest.UploadId,
                PartSize = uploadRequest.PartSize,
                FilePath = uploadRequest.FilePath,
                JobMetaInfo = uploadRequest.JobMetaInfo
            }).Cast<UploadAdditionalParameters>().ToList();
        }

        protected override void LogError(Exception e)
        {
            // Only the inner exception is inspected, so a FileNotFoundException thrown directly is
            // logged with the generic prefix.
            if (e.InnerException is FileNotFoundException)
            {
                logger.LogError("File not found. Error message: " + e.Message);
                return;
            }

            logger.LogError("Error message: " + e.Message);
        }
    }
}
