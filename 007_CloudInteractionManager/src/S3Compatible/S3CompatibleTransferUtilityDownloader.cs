/*
 * Downloads one S3-compatible object through the shared transfer-utility downloader. It adds the
 * storage-specific pieces: the initial progress state, which exceptions are fatal, and key and
 * bucket validation delegated to a new S3CompatibleCloudInteractionValidationManager.
 */
using Amazon.S3;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleTransferUtilityDownloader:
        S3TransferUtilityDownloader<S3CompatibleDownloadProgress>
    {
        public S3CompatibleTransferUtilityDownloader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long expectedFileSize, string jobMetaInfo, int maxRetryCount, int throttlingRetryTimeoutSec) :
            base(log, configuration, s3Client, bucketName, filePath, expectedFileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec)
        {
            // Progress starts in the RestoreFromS3 state for every downloader built here.
            downloadProgressState = S3CompatibleDownloadProgressState.RestoreFromS3;
        }

        protected override void HandleTransferUtilityDownloadException(Exception e)
        {
            // A missing bucket or key is logged and rethrown. Every other exception returns
            // normally, leaving its handling to the caller.
            if (e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                log.LogError(e.Message);
                throw e;
            }
        }

        protected async override Task ValidateKeyNameAndBucketAsync(IAmazonS3 amazonS3, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            var validationManager = new S3CompatibleCloudInteractionValidationManager(log, configuration);
            // Validation is delegated entirely; whatever the manager throws propagates to the
            // caller.
            await validationManager.ValidateKeyNameAndBucketAsync(
                amazonS3,
                bucketName,
                keyName,
                cancellationToken);
        }
    }
}
