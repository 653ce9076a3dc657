/*
 * Adapts the generic S3 upload pipeline to ActiveScale by fixing its type parameters and resolving
 * ActiveScale S3 operations under the replicator name. It also supplies its own failure handling
 * and logging. When an upload ends in an AggregateException, the innermost exception decides
 * whether an extra diagnostic line is logged, and either way the request is failed with that
 * innermost exception's message.
 */
using Common.Helpers;
using Common.Interfaces;
using Common.Models.ActiveScale;
using Common.Models.S3Compatible;
using CloudInteractionManager.ActiveScale;
using CloudInteractionManager.ActiveScale.Exceptions;
using CloudInteractionManager.ActiveScale.Interfaces;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.IO;
using CloudInteractionManager.S3CompatibleBase.S3;
using CloudInteractionManager.S3Compatible.Exceptions;

namespace ActiveScaleCloudReplicatorLogic
{
    public class ActiveScaleReplicationItemUploader : S3ReplicationItemsUploader<ActiveScaleAuthModel,
        ActiveScaleUploadProgress, ActiveScaleReplicationItemUploadResponse, ActiveScaleAdditionalParameters>
    {
        public ActiveScaleReplicationItemUploader(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "ActiveScaleCloudReplicator")
        {
            s3Operations = resolver.GetServiceByName<IActiveScaleS3Operations>("ActiveScaleCloudReplicator");
        }

        protected override string GetUploaderTypeName()
        {
            return nameof(ActiveScaleReplicationItemUploader);
        }

        /// <summary>
        /// Both branches call failRequest with the same arguments. The only difference is that an
        /// exception outside the listed missing-key, missing-bucket and missing-file types first
        /// gets an error log naming its type.
        /// </summary>
        protected override void HandleUploadExceptionAndFailRequest(ReplicationItemUploadRequest request, AggregateException ae, Action<ReplicationItemUploadRequest, Exception, string> failRequest)
        {
            // The branch and the message handed to failRequest both come from the innermost
            // exception rather than the aggregate wrapper.
            var innerExceptionOrSelf = ae.GetInnerMostExceptionOrSelf();
            if (innerExceptionOrSelf is ActiveScaleBucketKeyNotFoundException || innerExceptionOrSelf is S3BucketKeyNotFoundException ||
                innerExceptionOrSelf is FileNotFoundException || innerExceptionOrSelf is ActiveScaleBucketNotFoundException ||
                innerExceptionOrSelf is S3BucketNotFoundException)
            {
                failRequest(request, ae, innerExceptionOrSelf.Message);

            }
            else
            {
                logger.LogError("Unknown aggregate exception with inner exception type " + innerExceptionOrSelf.GetType().Name + " occured");
                failRequest(request, ae, innerExceptionOrSelf.Message);
            }
        }

        /// <summary>
        /// The log text is chosen by the innermost exception's type, but the message printed is the
        /// outer exception's, so a wrapped error shows the wrapper's own text.
        /// </summary>
        protected override void LogError(Exception e)
        {
            var innerExceptionOrSelf = e.GetInnerMostExceptionOrSelf();
            if (innerExceptionOrSelf is ActiveScaleBucketNotFoundException ||
                innerExceptionOrSelf is S3BucketNotFoundException)
            {
                logger.LogError("Bucket not found. Please check bucket name. Error message: " + e.Message);
            }
            else if (innerExceptionOrSelf is FileNotFoundException)
            {
                logger.LogError("File not found. Error message: " + e.Message);
            }
            else
            {
                logger.LogError("Error message: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Adds no members to the S3 response; it gives the uploader's generic response parameter an
    /// ActiveScale-specific type.
    /// </summary>
    public class ActiveScaleReplicationItemUploadResponse : S3ReplicationItemUploadResponse
    {
    }
}
