/*
 * Specializes the generic uploader for the simple file transfer replicator.
 * UploadProgressChangedHandler turns every progress, cancellation or error event into a response
 * and appends it, under queueLocker, to outputQueue keyed by source file path.
 * GetReplicationItemsProgress and GetAllReplicationItemsProgresses drain that queue: the first
 * keeps one response per file with the highest UploadProgress, the second copies all of them. Both
 * clear the queue, so a response reaches only one caller. CanUploadRequestBeAdded returns Ok only
 * when a file with the request's name already exists in the credentials' folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Common.EventArgs;
using DataAccessLayer.Entities;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using System.IO;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Request;
using CloudInteractionManager.SimpleFileTransfer;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferItemsUploader : GenericReplicationItemsUploader
    {
        public SimpleFileTransferItemsUploader(ILog logger, ICloudReplicatorResolver resolver)
            : base(resolver, logger, "SimpleFileTransferReplicator")
        {
        }

        /// <summary>
        /// Returns one summarized response per file path and empties the queue, so repeated calls
        /// return only what arrived in between.
        /// </summary>
        public override Dictionary<string, BaseReplicationItemUploadResponse> GetReplicationItemsProgress()
        {
            var replicationItemsProgress = new Dictionary<string, BaseReplicationItemUploadResponse>();
            try
            {
                lock (queueLocker)
                {
                    foreach (var requestsResponses in outputQueue)
                    {
                        // OrderBy is stable, so among equal UploadProgress values the response
                        // added last wins. For example, values 40, 100, 100 pick the second 100.
                        // An empty list would make Last throw, which the catch below logs.
                        var last = requestsResponses.Value.OrderBy(e => e.UploadProgress).Last();
                        replicationItemsProgress[requestsResponses.Key] = new SimpleFileTransferReplicationItemUploadResponse
                        {
                            ChunkSize = last.ChunkSize,
                            PartNumber = last.PartNumber,
                            RangeStart = last.RangeStart,
                            RangeLength = last.RangeLength,
                            FilePath = last.FilePath,
                            UploadProgress = last.UploadProgress,
                            IsCancelled = last.IsCancelled,
                            IsError = last.IsError,
                            ErrorMessage = last.ErrorMessage,
                            JobMetaInfo = last.JobMetaInfo
                        };
                    }
                    // Clearing while still under the lock means a response added by the handler
                    // after the copy can't be dropped unseen.
                    outputQueue.Clear();
                }

                if (replicationItemsProgress.Any())
                {
                    logger.LogInfo(string.Format("{0}::{1} - {2} responses found", "SimpleFileTransferItemsUploader", "GetReplicationItemsProgress", replicationItemsProgress.Count));
                }
            }
            catch (Exception e)
            {
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }
            return replicationItemsProgress;
        }

        /// <summary>
        /// Like GetReplicationItemsProgress, but it keeps every queued response for each path, in
        /// the order they were added.
        /// </summary>
        public override Dictionary<string, List<BaseReplicationItemUploadResponse>> GetAllReplicationItemsProgresses()
        {
            var replicationItemsProgress = new Dictionary<string, List<BaseReplicationItemUploadResponse>>();
            try
            {
                lock (queueLocker)
                {
                    foreach (var requestsResponses in outputQueue)
                    {
                        var responses = new List<BaseReplicationItemUploadResponse>();
                        foreach (var response in requestsResponses.Value)
                        {
                            responses.Add(new SimpleFileTransferReplicationItemUploadResponse
                            {
                                ChunkSize = response.ChunkSize,
                                PartNumber = response.PartNumber,
                                RangeStart = response.RangeStart,
                                RangeLength = response.RangeLength,
                                FilePath = response.FilePath,
                                UploadProgress = response.UploadProgress,
                                IsCancelled = response.IsCancelled,
                                IsError = response.IsError,
                                ErrorMessage = response.ErrorMessage,
                                JobMetaInfo = response.JobMetaInfo
                            });
                        }

                        // The keys come from the queue's own entries, one per path, so Add does
                        // not meet a duplicate.
                        replicationItemsProgress.Add(requestsResponses.Key, responses);
                    }
                    outputQueue.Clear();
                }

                if (replicationItemsProgress.Any())
                {
                    logger.LogInfo(string.Format("{0}::{1} - {2} responses found", "SimpleFileTransferItemsUploader", "GetReplicationItemsProgress", replicationItemsProgress.Count));
                }
            }
            catch (Exception e)
            {
                logger.LogError("GetReplicationItemsProgress error. Error message: " + e.Message);
            }
            return replicationItemsProgress;
        }

        /// <summary>
        /// Does nothing; the items and tier name are ignored.
        /// </summary>
        public override void ChangeAccessTier(IList<ReplicationItemChangeTierRequest> items, string tierName)
        {
        }

        /// <summary>
        /// The cast throws for other event types. Path is the grouping key, so every part of one
        /// file collects in one list.
        /// </summary>
        protected override void UploadProgressChangedHandler(ReplicationItemUploadEventArgs p)
        {
            var args = (SimpleFileTransferUploadProgress)p;
            lock (queueLocker)
            {
                logger.LogInfo(string.Format("{0}::{1}, Progress: {2}, Upload destination path: {3}, FilePath: {4}, Part number: {5}, Chunk size: {6}, IsError: {7}, IsCancelled: {8}",
                    "SimpleFileTransferItemsUploader", "UploadProgressChangedHandler",
                    args.Progress, args.UploadDestinationPath, args.Path,
                    args.PartNumber, args.ChunkSize, args.IsError, args.IsCancelled));
                var response = new SimpleFileTransferReplicationItemUploadResponse
                {
                    ChunkSize = args.ChunkSize,
                    PartNumber = args.PartNumber,
                    RangeStart = args.BytesRangeStart,
                    RangeLength = args.BytesRangeEnd - args.BytesRangeStart,
                    FilePath = args.Path,
                    UploadProgress = args.Progress,
                    IsCancelled = args.IsCancelled,
                    IsError = args.IsError,
                    ErrorMessage = args.ErrorMessage,
                    JobMetaInfo = args.JobMetaInfo,
                };
                // The first event for a path creates its list, and later events append to it.
                if (!outputQueue.ContainsKey(args.Path))
                {
                    outputQueue[args.Path] = new List<BaseReplicationItemUploadResponse>();
                }
                outputQueue[args.Path].Add(response);
            }
        }

        protected override void UploadExceptionFilter(IEnumerable<ReplicationItemUploadRequest> requests, ReplicationItemUploadRequest request, Exception e)
        {
            // On cancellation every request in the batch gets a cancelled response. Unlike the
            // downloader, no files are deleted here.
            if (e is OperationCanceledException)
            {
                LogTaskCancelled(e as OperationCanceledException);
                requests.ForEachWithIndex((r, i) =>
                {
                    UploadProgressChangedHandler(new SimpleFileTransferUploadProgress
                    {
                        Path = r.FilePath,
                        IsCancelled = true,
                        JobMetaInfo = r.JobMetaInfo
                    });
                });
                return;
            }
            // Other errors are logged and mark only the request that failed, with the exception
            // message.
            LogError(e);
            UploadProgressChangedHandler(new SimpleFileTransferUploadProgress
            {
                Path = request.FilePath,
                IsError = true,
                ErrorMessage = e.Message,
                JobMetaInfo = request.JobMetaInfo
            });
        }

        /// <summary>
        /// True when any request already has uploaded parts. For example, one request with parts
        /// [1, 2] among fresh requests is enough.
        /// </summary>
        protected override bool CheckIfContinueUploadNeeded(List<ReplicationItemUploadRequest> request)
        {
            return request.Any(s => s.UploadedPartsNumbers.Any());
        }

        /// <summary>
        /// Builds one entry per request, in order, with the part size and uploaded part numbers
        /// needed to resume. Each is upcast to fit the declared list type.
        /// </summary>
        protected override List<UploadAdditionalParameters> GetUploadAdditionalParameters(List<ReplicationItemUploadRequest> uploadRequests)
        {
            return uploadRequests.Select(uploadRequest => new SimpleFileTransferUploadAdditionalParameters
            {
                PartSize = uploadRequest.PartSize,
                UploadedPartsNumbers = uploadRequest.UploadedPartsNumbers,
                JobMetaInfo = uploadRequest.JobMetaInfo,
                FilePath = uploadRequest.FilePath,
            } as UploadAdditionalParameters).ToList();
        }

        /// <summary>
        /// Only logs; an inner FileNotFoundException gets its own message prefix.
        /// </summary>
        protected override void LogError(Exception e)
        {
            if (e.InnerException is FileNotFoundException)
            {
                logger.LogError("File not found exception. Error message: " + e.Message);
                return;
            }
            logger.LogError("Error message: " + e.Message);
        }

        /// <summary>
        /// Result code is Error when the credentials are not a SimpleFileTransferAuthModel, when
        /// the target file is missing, or when any exception occurs. In the exception case, error
        /// holds the message.
        /// </summary>
        public override UploadAdditionCheckResult CanUploadRequestBeAdded(ReplicationItemUploadRequest request, out string error, CancellationToken token)
        {
            UploadAdditionCheckResult result = null;
            error = string.Empty;
            var codeNumber = SimpleFileTransferUploadRequestCheckResult.Ok;
            try
            {
                if (!(request.AuthenticationSettings is SimpleFileTransferAuthModel))
                {
                    throw new Exception("AuthenticationSettings are supposed to be of SimpleFileTransferAuthModel type");
                }
                // The file looked for is the credentials' FilePath joined with the name
                // FileHelper.GetFileName returns for the request path. Path.Combine throws on a
                // null FilePath, which the catch turns into Error.
                if (!File.Exists(Path.Combine(((SimpleFileTransferAuthModel)request.AuthenticationSettings).FilePath, FileHelper.GetFileName(request.FilePath))))
                    codeNumber = SimpleFileTransferUploadRequestCheckResult.Error;
                result = new UploadAdditionCheckResult
                {
                    Code = (int)codeNumber
                };
                logger.LogInfo(string.Format("{0}. Path: {1}. Result: {2}", "CanUploadRequestBeAdded", request.FilePath, result.Code));
            }
            catch (Exception e)
            {
                // Exceptions are not rethrown or logged here: the caller gets an Error code and
                // the message through error.
                error = e.Message;
                codeNumber = SimpleFileTransferUploadRequestCheckResult.Error;
                result = new UploadAdditionCheckResult
                {
                    Code = (int)codeNumber
                };
            }
            return result;
        }
    }
}
