using CloudInteractionManager.Cloudian;
using CloudInteractionManager.Cloudian.Exceptions;
using CloudInteractionManager.Cloudian.Interfaces;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.Cloudian;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.IO;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Cloudian item uploader over <see cref="ICloudianS3Operations"/>.
    /// </summary>
    public class CloudianReplicationItemUploader : S3ReplicationItemsUploader<CloudianAuthModel, CloudianUploadProgress, CloudianReplicationItemUploadResponse, CloudianAdditionalParameters>
    {
        public CloudianReplicationItemUploader(ICloudReplicatorResolver resolver, ILog logger) :
            base(resolver, logger, "CloudianCloudReplicator")
        {
            s3Operations = resolver.GetServiceByName<ICloudianS3Operations>("CloudianCloudReplicator");
        }

        protected override string GetUploaderTypeName()
        {
            return nameof(CloudianReplicationItemUploader);
        }

        /// <summary>
        /// Known and unknown errors both fail the request with the innermost message; unknown ones
        /// are logged first.
        /// </summary>
        protected override void HandleUploadExceptionAndFailRequest(ReplicationItemUploadRequest request, AggregateException ae, Action<ReplicationItemUploadRequest, Exception, string> failRequest)
        {
            var ie = ae.GetInnerMostExceptionOrSelf();

            if (!(ie is CloudianBucketKeyNotFoundException
                || ie is S3BucketKeyNotFoundException
                || ie is FileNotFoundException
                || ie is CloudianBucketNotFoundException
                || ie is S3BucketNotFoundException))
            {
                logger.LogError("Unknown aggregate exception with inner exception type " + ie.GetType().Name + " occured");
            }
            failRequest(request, ae, ie.Message);
        }

        protected override void LogError(Exception e)
        {
            var exception = e.GetInnerMostExceptionOrSelf();

            if (exception is CloudianBucketNotFoundException || exception is S3BucketNotFoundException)
            {
                logger.LogError($"Bucket not found. Please check bucket name. Error message: {e.Message}");
            }
            else if (exception is FileNotFoundException)
            {
                logger.LogError($"File not found. Error message: {e.Message}");
            }
            else
            {
                logger.LogError($"Error message: {e.Message}");
            }
        }
    }
}
