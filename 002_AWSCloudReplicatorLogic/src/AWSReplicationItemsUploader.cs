/*
 * Adapts the generic S3 uploader to AWS. It swaps in the AWS S3 operations service and classifies
 * upload failures by the exception that ErrorsHelper unwraps. HandleUploadExceptionAndFailRequest
 * ends in both branches by calling the failRequest callback with that exception's message.
 * LogError chooses the log text.
 */
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.AWS.Interfaces;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.AWS;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.IO;

namespace AWSCloudReplicatorLogic
{
    public class AWSReplicationItemsUploader : S3ReplicationItemsUploader<AWSAuthModel, AWSUploadProgress, AWSReplicationItemUploadResponse, AWSUploadAdditionalParameters>
    {
        public AWSReplicationItemsUploader(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger, "AWSCloudReplicator")
        {
            // Replaces the operations service with the one registered under "AWSCloudReplicator".
            this.s3Operations = resolver.GetServiceByName<IAmazonS3Operations>("AWSCloudReplicator");
        }

        protected override string GetUploaderTypeName()
        {
            return "AWSReplicationItemsUploader";
        }
        
        protected override void HandleUploadExceptionAndFailRequest(ReplicationItemUploadRequest request, AggregateException ae, Action<ReplicationItemUploadRequest, Exception, string> failRequest)
        {
            // Both the classification and the reported message use the exception ErrorsHelper
            // returns here, not ae itself.
            var innerEx = ErrorsHelper.GetInnerMostExceptionOrSelf(ae);
            // Both the AWS and the S3-compatible not-found types are listed, so either layer's
            // missing bucket or key counts as a known cause, as does a missing local file.
            if (innerEx is AWSBucketKeyNotFoundException ||
                innerEx is CloudInteractionManager.S3Compatible.Exceptions.S3BucketKeyNotFoundException ||
                innerEx is FileNotFoundException || innerEx is AWSBucketNotFoundException ||
                innerEx is CloudInteractionManager.S3Compatible.Exceptions.S3BucketNotFoundException)
            {
                failRequest(request, ae, innerEx.Message);
            }
            else
            {
                // Unknown types are only logged in addition. The request fails the same way as for
                // known causes.
                this.logger.LogError($"Unknown aggregate exception with inner exception type {innerEx.GetType().Name} occured");
                failRequest(request, ae, innerEx.Message);
            }
        }

        /// <summary>
        /// Unlike the downloader, this matches on the unwrapped exception, but the logged text is
        /// e.Message, the outer exception's message.
        /// </summary>
        protected override void LogError(Exception e)
        {
            var innerEx = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            if (innerEx is AWSBucketNotFoundException ||
                innerEx is CloudInteractionManager.S3Compatible.Exceptions.S3BucketNotFoundException)
            {
                this.logger.LogError("Bucket not found. Please check bucket name. Error message: " + e.Message);
            }
            else if (innerEx is FileNotFoundException)
            {
                this.logger.LogError("File not found. Error message: " + e.Message);
            }
            else
            {
                this.logger.LogError("Error message: " + e.Message);
            }
        }
    }
}
