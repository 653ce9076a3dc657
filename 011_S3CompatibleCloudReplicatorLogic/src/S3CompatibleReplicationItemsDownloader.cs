/*
 * Downloads replication items from S3-compatible storage on top of the generic S3 downloader,
 * adding per-request resume parameters and this provider's error reporting.
 * GetDownloadAdditionalParameters copies each request's file path, part size, job metadata and
 * already-downloaded part numbers. HandleDownloadException turns a cancellation or a failure into
 * progress events through DownloadProgressChangedHandler. A cancelled download reports every
 * request in the batch as cancelled and deletes their target files. Every path, cancellation
 * included, ends in FailRequest, which logs the error and raises an error event for the one
 * failing request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CloudInteractionManager.S3Compatible;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using DataAccessLayer.Entities.S3Compatible;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using S3CompatibleCloudReplicatorLogic.Managers;
using S3GenericCloudReplicatorLogic;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleReplicationItemsDownloader : S3ReplicationItemsDownloader<CloudInteractionManager.S3Compatible.S3CompatibleDownloadProgress, Common.Models.S3Compatible.S3CompatibleAuthModel, Common.Models.S3Compatible.S3CompatibleAuthModelShort, S3CompatibleAuthSnapshotSettings>
  {
    public S3CompatibleReplicationItemsDownloader(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "S3CompatibleCloudReplicator")
    {
      downloader = resolver.GetServiceByName<IS3CompatibleOperations>("S3CompatibleCloudReplicator");
    }

    protected override string GetDownloaderTypeName()
    {
      return "S3CompatibleReplicationItemsDownloader";
    }

    protected override List<DownloadAdditionalParameters> GetDownloadAdditionalParameters(List<ReplicationItemDownloadRequest> downloadRequests)
    {
      // Builds one parameter entry per request, in request order; an empty request list gives an
      // empty list.
      var parametersList = new List<DownloadAdditionalParameters>();
      foreach (ReplicationItemDownloadRequest itemDownloadRequest in downloadRequests)
      {
        parametersList.Add(new DownloadAdditionalParameters()
        {
          JobMetaInfo = itemDownloadRequest.JobMetaInfo,
          FilePath = itemDownloadRequest.OriginalFilePath,
          DownloadedPartsNumbers = itemDownloadRequest.DownloadedPartsNumbers,
          PartSize = itemDownloadRequest.PartSize
        });
      }

      return parametersList;
    }

    protected override void HandleDownloadException(IEnumerable<ReplicationItemDownloadRequest> requests, ReplicationItemDownloadRequest request, Exception e, int maxRetryCountForFileDeleting, int delayBetweenRetriesSec)
    {
      // Cancellation handling runs only when the request's own token was cancelled; an
      // OperationCanceledException with any other cause goes straight to FailRequest.
      if (e is OperationCanceledException oce && request.CancellationToken.IsCancellationRequested)
      {
        LogTaskCancelled(oce);
        // Every request in the batch, not only the failing one, gets a cancelled NotFound progress
        // event carrying its original file path and job metadata.
        requests.ForEachWithIndex((r, i) => DownloadProgressChangedHandler(new S3CompatibleDownloadProgress()
        {
          DownloadProgressState = Common.Models.S3Compatible.S3CompatibleDownloadProgressState.NotFound,
          DownloadType = DownloadType.Multipart,
          Path = r.OriginalFilePath,
          IsCancelled = true,
          JobMetaInfo = r.JobMetaInfo
        }));
        // Deletes each request's target file with retries; a failed delete is only logged and does
        // not stop the loop.
        requests.Select(r => r.DownloadToFilePath).ForEachWithIndex((p, i) =>
        {
          logger.LogInfo($"Deleting file {p}, because download job was cancelled");
          var error = string.Empty;
          if (!FileHelper.SafeDeleteWithRetryCount(p, maxRetryCountForFileDeleting, delayBetweenRetriesSec, out error))
          {
            logger.LogInfo($"Failed to delete file {p}. Error: {error}");
          }
        });
      }

      // After a cancellation this block is skipped, since OperationCanceledException is not an
      // AggregateException, so the request still reaches FailRequest below.
      if (e is AggregateException ae)
      {
        // Only the direct inner exception is checked; a missing file fails the request without the
        // unknown-exception log.
        if (ae.InnerException is FileNotFoundException)
        {
          FailRequest(request, ae, ae.InnerException.Message);
          return;
        }

        logger.LogError($"Unknown aggregate exception with inner exception type {ae.InnerException.GetType().Name} occured");
        FailRequest(request, ae, ae.InnerException.Message);
        return;
      }

      // Exceptions that are not aggregates, including the cancelled case above, fail with their
      // own message.
      FailRequest(request, e, e.Message);
    }

    protected override void FailRequest(ReplicationItemDownloadRequest r, Exception e, string errorMessage)
    {
      LogError(e);

      // Reports the failure as a NotFound multipart progress event with IsError set; unlike the
      // cancelled events, Path is the local target path and not the original file path.
      DownloadProgressChangedHandler(new S3CompatibleDownloadProgress()
      {
        DownloadProgressState = Common.Models.S3Compatible.S3CompatibleDownloadProgressState.NotFound,
        DownloadType = DownloadType.Multipart,
        PartSize = r.PartSize,
        Path = r.DownloadToFilePath,
        IsError = true,
        ErrorMessage = errorMessage,
        JobMetaInfo = r.JobMetaInfo
      });
    }

    protected override void LogError(Exception e)
    {
      // Unwraps to the innermost exception and logs its message, with bucket-missing or
      // key-missing text in front when that type matches.
      var innerException = e.GetInnerMostExceptionOrSelf();
      switch (innerException)
      {
        case S3BucketNotFoundException _:
          logger.LogError("Bucket not found. Please check bucket name. Error message: " + innerException.Message);
          break;
        case S3BucketKeyNotFoundException _:
          logger.LogError("Key not found. Error message: " + innerException.Message);
          break;
        default:
          logger.LogError("Error message: " + innerException.Message);
          break;
      }
    }
  }
}
