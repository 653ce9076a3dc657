/*
 * Uploads replication items to S3-compatible storage through the generic S3 uploader, supplying
 * the resolved S3-compatible operations and this provider's exception handling. When an upload
 * fails with an AggregateException, the base calls the handler here. The handler unwraps it to the
 * innermost exception and fails the request with that exception's message. LogError chooses its
 * log text by the type of the innermost exception.
 */
using System;
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3Compatible;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon;
using S3GenericCloudReplicatorLogic;
using ReplicatorCommon.Generic;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleReplicationItemUploader : S3ReplicationItemsUploader<S3CompatibleAuthModel, S3CompatibleUploadProgress, S3CompatibleReplicationItemUploadResponse, S3CompatibleUploadAdditionalParameters>
  {
    public S3CompatibleReplicationItemUploader(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "S3CompatibleCloudReplicator")
    {
      s3Operations = resolver.GetServiceByName<IS3CompatibleOperations>("S3CompatibleCloudReplicator");
    }

    protected override string GetUploaderTypeName()
    {
      return "S3CompatibleReplicationItemUploader";
    }

    protected override void HandleUploadExceptionAndFailRequest(ReplicationItemUploadRequest request, AggregateException ae, Action<ReplicationItemUploadRequest, Exception, string> failRequest)
    {
      var innerException = ae.GetInnerMostExceptionOrSelf();
      // Missing bucket, key or file errors fail the request without extra logging; any other error
      // is first logged as unknown. Both paths pass on the innermost exception's message.
      if (innerException is S3BucketKeyNotFoundException || innerException is FileNotFoundException || innerException is S3BucketNotFoundException)
      {
        failRequest(request, ae, innerException.Message);
      }
      else
      {
        logger.LogError($"Unknown aggregate exception with inner exception type {innerException.GetType().Name} occured");
        failRequest(request, ae, innerException.Message);
      }
    }
    protected override void LogError(Exception e)
    {
      // The type test uses the innermost exception, while the text logged is the Message of the
      // exception that was passed in.
      var innerException = e.GetInnerMostExceptionOrSelf();
      switch (innerException)
      {
        case S3BucketNotFoundException _:
          logger.LogError("Bucket not found. Please check bucket name. Error message: " + e.Message);
          break;
        case FileNotFoundException _:
          logger.LogError("File not found. Error message: " + e.Message);
          break;
        default:
          logger.LogError("Error message: " + e.Message);
          break;
      }
    }
  }
}
