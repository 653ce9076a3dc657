/*
 * Uploads one file to S3-compatible storage through the shared transfer-utility uploader. The
 * constructor only forwards its arguments. The overrides add file path and bucket validation
 * through a new S3CompatibleCloudInteractionValidationManager, and decide which upload exceptions
 * are fatal.
 */
using Amazon.S3;
using CloudInteractionManager.S3Compatible.Base;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common;
using CloudInteractionManager.S3Compatible.Exceptions;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleTransferUtilityUploader : S3TransferUtilityUploader<S3CompatibleUploadProgress>
    {
        public S3CompatibleTransferUtilityUploader(
            ILog log,
            IConfiguration configuration,
            IAmazonS3 s3Client,
            string bucketName,
            string filePath,
            long uploadPartSize,
            int maxRetryCount,
            int throttlingRetryTimeout,
            string jobMetaInfo)
            : base(log, configuration, s3Client, bucketName, filePath, uploadPartSize,
                  maxRetryCount, throttlingRetryTimeout, jobMetaInfo)
        {
        }

        public override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 amazonS3, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            var validationManager = new S3CompatibleCloudInteractionValidationManager(log, configuration);
            // Delegates entirely, so any exception from the manager propagates out of this call.
            await validationManager.ValidateFilePathAndBucketsAsync(amazonS3,
                filePath,
                bucketName,
                cancellationToken);
        }

        protected override void HandleTransferUtilityUploadException(Exception e)
        {
            // A missing local file or a missing bucket is logged and rethrown; other exceptions
            // return normally for the caller to handle.
            if (e is FileNotFoundException || e is S3BucketNotFoundException)
            {
                log.LogError(e.Message);
                throw e;
            }
        }
    }
}
