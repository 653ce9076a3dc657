/*
 * Specializes the S3 transfer-utility uploader for ActiveScale. Path and bucket validation goes to
 * the ActiveScale validation manager, and errors for a missing local file or bucket end the
 * upload, while any other error is left to the base class.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.S3;
using Microsoft.Extensions.Configuration;
using CloudInteractionManager.ActiveScale.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.Interfaces;
using System.Threading;

namespace CloudInteractionManager.ActiveScale
{
    public class ActiveScaleTransferUtilityUploader : S3TransferUtilityUploader<ActiveScaleUploadProgress>
    {
        public ActiveScaleTransferUtilityUploader(
            ILog log,
            IConfiguration configuration,
            IAmazonS3 s3Client,
            string bucketName,
            string filePath,
            long uploadPartSize,
            int maxRetryCount,
            int throttlingRetryTimeout,
            string jobMetaInfo) : base(log, configuration, s3Client, bucketName, filePath, uploadPartSize, maxRetryCount, throttlingRetryTimeout, jobMetaInfo)
        { }

        public override async Task ValidateFilePathAndBucketsAsync(
            IAmazonS3 amazonS3,
            string filePath,
            string bucketName, 
            CancellationToken cancellationToken)
        {
            // A new validation manager is built for each call, and its exceptions propagate to the
            // caller unchanged.
            var validationManager = new ActiveScaleCloudInteractionValidationManager(log, configuration);
            await validationManager.ValidateFilePathAndBucketsAsync(amazonS3, filePath, bucketName, cancellationToken);
        }

        /// <summary>
        /// Only a missing file or a missing bucket, in either exception form, is logged and
        /// rethrown. Other exception types return normally.
        /// </summary>
        protected override void HandleTransferUtilityUploadException(Exception e)
        {
            if (e is FileNotFoundException || e is ActiveScaleBucketNotFoundException || e is S3BucketNotFoundException)
            {
                this.log.LogError(e.Message);
                throw e;
            }
        }
    }
}
