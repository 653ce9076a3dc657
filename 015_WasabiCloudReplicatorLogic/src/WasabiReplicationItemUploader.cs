using Amazon;
using Amazon.Runtime;
using Common.Attributes;
using Common.EventArgs;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.Wasabi;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.Wasabi;
using CloudInteractionManager.Wasabi.Exceptions;
using CloudInteractionManager.Wasabi.Interfaces;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;
using System;
using System.IO;

namespace WasabiCloudReplicatorLogic
{
    /// <summary>
    /// Wasabi implementation of generic <see cref="S3ReplicationItemsUploader{S3AuthModel_T, S3UploadProgress_T, S3ReplicationItemUploadResponse_T, S3UploadAdditionalParameters_T}" />.
    /// Implements replicator item uploading based on <see cref="IWasabiS3Operations" />.
    /// </summary>
    /// <seealso cref="S3GenericCloudReplicatorLogic.S3ReplicationItemsUploader{Common.Models.Wasabi.WasabiAuthModel,
    /// CloudInteractionManager_Wasabi.WasabiUploadProgress, WasabiCloudReplicatorLogic.WasabiReplicationItemUploadResponse,
    /// CloudInteractionManager_Wasabi.WasabiUploadAdditionalParameters}" />
    public class WasabiReplicationItemUploader : S3ReplicationItemsUploader<WasabiAuthModel, WasabiUploadProgress, WasabiReplicationItemUploadResponse, WasabiUploadAdditionalParameters>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WasabiReplicationItemUploader"/> class.
        /// </summary>
        /// <param name="resolver">The resolver.</param>
        /// <param name="logger">The logger.</param>
        public WasabiReplicationItemUploader(ICloudReplicatorResolver resolver, ILog logger) :
            base(resolver, logger, "WasabiCloudReplicator")
        {
            s3Operations = resolver.GetServiceByName<IWasabiS3Operations>("WasabiCloudReplicator");
        }

        /// <summary>
        /// Gets the name of the uploader type.
        /// </summary>
        protected override string GetUploaderTypeName()
        {
            return "WasabiReplicationItemUploader";
        }

        /// <summary>
        /// Handles the upload exception and fail request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="ae">The ae.</param>
        /// <param name="failRequest">The fail request.</param>
        protected override void HandleUploadExceptionAndFailRequest(ReplicationItemUploadRequest request, AggregateException ae, Action<ReplicationItemUploadRequest, Exception, string> failRequest)
        {
            // Unlike the downloader, this uses the innermost exception instead of the direct inner
            // one, so deeply wrapped known errors are still recognised.
            var ie = ae.GetInnerMostExceptionOrSelf();

            if (ie is WasabiBucketKeyNotFoundException
                || ie is S3BucketKeyNotFoundException
                || ie is FileNotFoundException
                || ie is WasabiBucketNotFoundException
                || ie is S3BucketNotFoundException)
            {
                // Known errors and unknown ones both fail the request with the innermost message;
                // only the extra error log differs.
                failRequest(request, ae, ie.Message);
            }
            else
            {
                logger.LogError("Unknown aggregate exception with inner exception type " + ie.GetType().Name + " occured");
                failRequest(request, ae, ie.Message);
            }
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="e">The e.</param>
        protected override void LogError(Exception e)
        {
            // Only the innermost exception decides the category, but the logged text comes from
            // the outer exception's message, which can be a generic aggregate message.
            var exception = e.GetInnerMostExceptionOrSelf();

            if (exception is WasabiBucketNotFoundException || exception is S3BucketNotFoundException)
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
