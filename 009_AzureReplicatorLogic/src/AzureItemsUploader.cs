/*
 * Uploads items to Azure through the shared IAzureStorageOperations service and collects the
 * resulting progress events by local file path. UploadProgressChangedHandler turns each
 * AzureUploadProgress into a response and, under queueLocker, appends it to that path's list in
 * outputQueue. UploadExceptionFilter feeds cancelled or error events through the same handler.
 * Callers drain the queue with GetReplicationItemsProgress, which keeps only the furthest response
 * per path, or with GetAllReplicationItemsProgresses, which keeps every response with its block
 * details; both clear the queue. The class also probes whether an upload can start, changes blob
 * access tiers, and builds parameters from the parts already recorded on each request.
 */
using Common.EventArgs;
using Common.Exceptions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using DataAccessLayer.Entities;
using Microsoft.WindowsAzure.Storage.Blob;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.AzureInteraction;
using CloudInteractionManager.AzureInteraction.Interfaces;
using CloudInteractionManager;

namespace AzureReplicatorLogic
{
    /// <summary>
    /// Class for uploading items to cloud from this machine.
    /// Uploading is so that many any number of files could be uploaded simultaneously, so number of progress messages can be greater, then number of items to download.
    /// Before uploading, files are devided by parts numbers and then this parts are uploaded.
    /// </summary>
    public class AzureItemsUploader : GenericReplicationItemsUploader
    {
        /// <summary>
        /// Storage service resolved by the name "AzureReplicator"; it serves the pre-upload probe
        /// and the tier changes.
        /// </summary>
        private IAzureStorageOperations azureStorageOperation;

        /// <summary>
        /// Creates new instance of class <see cref="AzureItemsUploader"/>
        /// </summary>
        public AzureItemsUploader(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger, "AzureReplicator")
        {
            this.logger = logger;
            azureStorageOperation = resolver.GetServiceByName<IAzureStorageOperations>("AzureReplicator");
        }

        /// <summary>
        /// Creating shallow copies of items in outputQueue (copy without internal collections and objects) and deleting all elements from outputQueue. 
        /// Taking links to all items in queue, leaving maximum one item for each replication item.
        /// Returns links to items.
        /// </summary>
        public override Dictionary<string, BaseReplicationItemUploadResponse> GetReplicationItemsProgress()
        {
            Dictionary<string, BaseReplicationItemUploadResponse> responses = new Dictionary<string, BaseReplicationItemUploadResponse>();

            try
            {
                // The whole read and the Clear below happen under one lock. An event that arrives
                // meanwhile waits, then lands in the emptied queue for the next call.
                lock (queueLocker)
                {
                    foreach (var keyValuePair in outputQueue)
                    {
                        // Picks the response with the highest UploadProgress; OrderBy is stable,
                        // so on a tie the one added last wins. Example: events with progress 20,
                        // 80 and 50 yield the one with 80. Each list gets its first element as
                        // soon as UploadProgressChangedHandler creates it.
                        BaseReplicationItemUploadResponse lastResponse = keyValuePair.Value.OrderBy(e => e.UploadProgress).Last();

                        // The copy carries only summary fields. Part number, range, block id and
                        // blob name are left out; GetAllReplicationItemsProgresses keeps them.
                        responses[keyValuePair.Key] = new AzureReplicationItemUploadResponse()
                        {
                            ChunkSize = lastResponse.ChunkSize,
                            FilePath = lastResponse.FilePath,
                            UploadId = lastResponse.UploadId,
                            UploadProgress = lastResponse.UploadProgress,
                            IsCancelled = lastResponse.IsCancelled,
                            IsError = lastResponse.IsError,
                            ErrorMessage = lastResponse.ErrorMessage,
                            JobMetaInfo = lastResponse.JobMetaInfo,
                        };
                    }

                    // Each event is handed out once; the next call sees only events added after
                    // this one.
                    outputQueue.Clear();
                }

                if (responses.Any())
                {
                    logger.LogInfo(string.Format("{0}::{1} - {2} responses found", typeof(AzureItemsUploader).Name, nameof(GetReplicationItemsProgress), responses.Count));
                }
            }
            catch (Exception e)
            {
                // An exception before Clear leaves the queue as it was and returns whatever
                // responses were built, so those events come back on the next call.
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }

            return responses;
        }

        /// <summary>
        /// Creating shallow copies of items in outputQueue (copy without internal collections and objects) and deleting all elements from outputQueue. 
        /// Taking links to all items in queue.
        /// Returns links to items.
        /// </summary>
        public override Dictionary<string, List<BaseReplicationItemUploadResponse>> GetAllReplicationItemsProgresses()
        {
            Dictionary<string, List<BaseReplicationItemUploadResponse>> responses = new Dictionary<string, List<BaseReplicationItemUploadResponse>>();
            try
            {
                lock (queueLocker)
                {
                    // Every path's full list is copied, so callers receive each event rather than
                    // one per path.
                    foreach (var keyValuePair in outputQueue)
                    {
                        List<BaseReplicationItemUploadResponse> responsesForItem = new List<BaseReplicationItemUploadResponse>();

                        AzureReplicationItemUploadResponse typedResponse = null;
                        foreach (var response in keyValuePair.Value)
                        {
                            // Every queued response must be the Azure type. Otherwise the
                            // ArgumentException is caught below, the queue is not cleared, and the
                            // dictionary built so far is returned.
                            if (response is AzureReplicationItemUploadResponse)
                            {
                                typedResponse = response as AzureReplicationItemUploadResponse;
                            }
                            else
                            {
                                throw new ArgumentException("Incorrect replication item upload response type." +
                                    "Expected: " + typeof(AzureReplicationItemUploadResponse).Name + ",but actual: " + response.GetType().Name);
                            }

                            // Unlike the summary copy, this one keeps PartNumber, RangeStart,
                            // RangeLength, BlockId and BlobName for every event.
                            responsesForItem.Add(new AzureReplicationItemUploadResponse()
                            {
                                PartNumber = typedResponse.PartNumber,
                                RangeStart = typedResponse.RangeStart,
                                ChunkSize = typedResponse.ChunkSize,
                                RangeLength = typedResponse.RangeLength,
                                FilePath = typedResponse.FilePath,
                                UploadId = typedResponse.UploadId,
                                UploadProgress = typedResponse.UploadProgress,
                                IsCancelled = typedResponse.IsCancelled,
                                IsError = typedResponse.IsError,
                                ErrorMessage = typedResponse.ErrorMessage,
                                JobMetaInfo = typedResponse.JobMetaInfo,
                                BlockId = typedResponse.BlockId,
                                BlobName = typedResponse.BlobName
                            });
                        }

                        responses[keyValuePair.Key] = responsesForItem;
                    }

                    outputQueue.Clear();
                }

                if (responses.Any())
                {
                    logger.LogInfo(string.Format("{0}::{1} - {2} responses found", typeof(AzureItemsUploader).Name, nameof(GetReplicationItemsProgress), responses.Count));
                }
            }
            catch (Exception e)
            {
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }

            return responses;
        }

        public override void ChangeAccessTier(IList<ReplicatorCommon.Request.ReplicationItemChangeTierRequest> items, string tierName)
        {
            logger.LogInfo("Setting access tier " + tierName + " for items " + items.IEnumerableToString(", "));

            // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
            // not a StandardBlobTier member.
            StandardBlobTier actualTier = (StandardBlobTier)Enum.Parse(typeof(StandardBlobTier), tierName);

            // Every item is changed with the first item's credentials. The list must therefore be
            // non-empty, because First throws otherwise, and all items are sent to the same
            // account.
            var authModel = items.First().AuthenticationSettings as AzureAuthModel;

            azureStorageOperation.ChangeAccessTier(authModel, items.Select(e => e.ItemName).ToList(), actualTier);
        }

        /// <summary>
        /// Success gives Ok with empty Information and a null error. A failure is classified in
        /// order: lost connection first, then cancellation at the outer or innermost level, else
        /// Error. Information and error both hold the innermost message.
        /// </summary>
        public override UploadAdditionCheckResult CanUploadRequestBeAdded(ReplicationItemUploadRequest request, out string error, CancellationToken token)
        {
            var result = AzureUploadRequestCheckResult.Ok;
            string information = string.Empty;
            error = null;

            try
            {
                // Only whether this lookup throws matters; its value is discarded. Result blocks
                // until the lookup finishes and wraps failures in AggregateException, which is why
                // the innermost exception is read below.
                var uri = azureStorageOperation.GetFileInCloudAsync(request.AuthenticationSettings, request.FilePath, token).Result;
            }
            catch (Exception e)
            {
                var actualException = e.GetInnerMostExceptionOrSelf();
                information = actualException.Message;

                if (ErrorsHelper.DetectConnectionLostException(e)) result = AzureUploadRequestCheckResult.NoInternetConnection; 
                else if (e is TaskCanceledException || actualException is TaskCanceledException) result = AzureUploadRequestCheckResult.Cancelled;
                else result = AzureUploadRequestCheckResult.Error;

                error = actualException.Message;
            }

            logger.LogInfo($"{nameof(CanUploadRequestBeAdded)}. Path: {request.FilePath}. Result: {result}");

            return new UploadAdditionCheckResult()
            {
                Code = (int)result,
                Information = information
            };
        }

        protected override void UploadProgressChangedHandler(ReplicationItemUploadEventArgs p)
        {
            // A direct cast, so any other event type throws InvalidCastException.
            var progress = (CloudInteractionManager.AzureInteraction.AzureUploadProgress)p;

            lock (queueLocker)
            {
                logger.LogInfo("AzureItemsUploader::UploadProgressChangedHandler" +
                        " - BlobName: " + progress.BlobName + ", Block name: " + progress.BlockName + ", " +
                        $" Progress: {progress.Progress}, " +
                        " ContainerName: " + progress.ContainerName + ", FilePath: " + progress.Path + ", " +
                        $" Part number: {progress.PartNumber}," +
                        $" Chunk size: {progress.ContentLength}," +
                        $" IsError: {progress.IsError}," +
                        $" IsCancelled: {progress.IsCancelled}" +
                        " JobMetaInfo: " + progress.JobMetaInfo);

                var newUploadResponse = new AzureReplicationItemUploadResponse()
                {
                    PartNumber = progress.PartNumber,
                    RangeLength = progress.ContentLength,
                    RangeStart = progress.BytesRangeStart,
                    ChunkSize = progress.ContentLength,
                    FilePath = progress.Path,
                    BlobName = progress.BlobName,
                    BlockId = progress.BlockId,
                    UploadProgress = progress.Progress,
                    IsCancelled = progress.IsCancelled,
                    IsError = progress.IsError,
                    ErrorMessage = progress.ErrorMessage,
                    JobMetaInfo = progress.JobMetaInfo
                };

                // Events are grouped by local file path. The first event for a path creates its
                // list, and later events are appended in arrival order.
                if (!outputQueue.ContainsKey(progress.Path))
                {
                    outputQueue[progress.Path] = new List<BaseReplicationItemUploadResponse>();
                }
                outputQueue[progress.Path].Add(newUploadResponse);
            }
        }

        /// <summary>
        /// Cancellation sends a cancelled event for every request in the batch. Any other error is
        /// logged and sent as an error event for the current request only, carrying the exception's
        /// message.
        /// </summary>
        protected override void UploadExceptionFilter(IEnumerable<ReplicationItemUploadRequest> requests, ReplicationItemUploadRequest request,
            Exception e)
        {
            if (e is OperationCanceledException)
            {
                LogTaskCancelled(e as OperationCanceledException);
                requests.ForEachWithIndex((r, i) => UploadProgressChangedHandler(new CloudInteractionManager.AzureInteraction.AzureUploadProgress()
                {
                    Path = r.FilePath,
                    IsCancelled = true,
                    JobMetaInfo = r.JobMetaInfo
                }));
            }
            else
            {
                LogError(e);
                // The error event carries only path, message and job info; part number, range and
                // progress keep their default values.
                UploadProgressChangedHandler(new CloudInteractionManager.AzureInteraction.AzureUploadProgress()
                {
                    Path = request.FilePath,
                    IsError = true,
                    ErrorMessage = e.Message,
                    JobMetaInfo = request.JobMetaInfo
                });
            }
        }

        protected override bool CheckIfContinueUploadNeeded(List<ReplicationItemUploadRequest> requests)
        {
            // Compares exact types, so a request of any other type, subclass included, throws
            // ArgumentException.
            if (requests.Any(s => s.GetType() != typeof(AzureReplicationItemUploadRequest)))
            {
                throw new ArgumentException("ReplicationItemUploadRequest is supposed to be of AzureReplicationItemUploadRequest type");
            }
            // Returns true when at least one request already has recorded parts; an empty list
            // gives false.
            return requests.Any(s => ((AzureReplicationItemUploadRequest)s).AzureUploadPartNumberAndBlockId.Any());
        }

        /// <summary>
        /// Creates one AzureUploadedPartsInfo per request, in request order, filled with path, part
        /// size, job info and the recorded parts.
        /// </summary>
        protected override List<UploadAdditionalParameters> GetUploadAdditionalParameters(List<ReplicationItemUploadRequest> uploadRequests)
        {
            List<UploadAdditionalParameters> parameters = new List<UploadAdditionalParameters>();

            foreach (var r in uploadRequests)
            {
                AzureUploadedPartsInfo info = new AzureUploadedPartsInfo();

                if (!(r is AzureReplicationItemUploadRequest))
                {
                    throw new ArgumentException("ReplicationItemUploadRequest is supposed to be of AzureReplicationItemUploadRequest type");
                }

                AzureReplicationItemUploadRequest actualRequest = (AzureReplicationItemUploadRequest)r;

                info.PartSize = actualRequest.PartSize;
                info.FilePath = actualRequest.FilePath;
                info.JobMetaInfo = actualRequest.JobMetaInfo;
                info.PartSize = actualRequest.PartSize;

                foreach (var part in actualRequest.AzureUploadPartNumberAndBlockId)
                {
                    // Each dictionary entry's value is passed first and its key second.
                    info.AddUploadedPart(part.Value, part.Key);
                }

                parameters.Add(info);
            }

            return parameters;
        }

        /// <summary>
        /// Only the direct inner exception is checked for FileNotFoundException; the outer
        /// exception's message is logged in either case.
        /// </summary>
        protected override void LogError(Exception e)
        {
            if (e.InnerException is FileNotFoundException)
            {
                logger.LogError("File not found. Error message: " + e.Message);
            }
            else
            {
                logger.LogError("Error message: " + e.Message);
            }
        }
    }
}
