/*
 * Uploads a file to an S3 bucket through the shared TransferUtility-based uploader, adding AWS
 * validation of the file path and bucket. Its exception filter logs and rethrows a missing local
 * file or a missing bucket, and any other exception returns normally.
 */
using Amazon.S3;
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common;
using Common.Interfaces;
using Common.Models.AWS;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.AWS.S3
{
    public class AWSTransferUtilityUploader : S3TransferUtilityUploader<AWSUploadProgress>
    {
        public AWSTransferUtilityUploader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long uploadPartSize, int maxRetryCount, int throttlingRetryTimeout, string jobMetaInfo) : base(log, configuration, s3Client, bucketName, filePath, uploadPartSize, maxRetryCount, throttlingRetryTimeout, jobMetaInfo)
        {
        }

        public override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 amazonS3, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            // Validation goes to a fresh AWSCloudInteractionValidationManager, whose exceptions
            // propagate to the caller.
            await new AWSCloudInteractionValidationManager(this.log, this.configuration).ValidateFilePathAndBucketsAsync(amazonS3, filePath, bucketName, cancellationToken);
        }

        protected override void HandleTransferUtilityUploadException(Exception e)
        {
            // A missing key is not in this list, unlike the downloader, so only the local file and
            // the bucket are checked for absence.
            if (e is System.IO.FileNotFoundException ||
                e is S3BucketNotFoundException ||
                e is AWSBucketNotFoundException)
            {
                // Exit the loop and go to logging and job termination phase.
                this.log.LogError(e.Message);
                throw e;
            }
        }
    }
}
