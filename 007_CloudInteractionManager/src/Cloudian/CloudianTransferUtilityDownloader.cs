/*
 * Downloads one object from a Cloudian bucket through the shared S3 transfer-utility downloader,
 * and changes two of its behaviours: the progress state starts at RestoreFromS3, and the exception
 * hook logs and rethrows only bucket or key not-found errors. Before the transfer, the key and
 * bucket are checked by a new Cloudian validation manager built from the downloader's log and
 * configuration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using CloudInteractionManager.Cloudian.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.Interfaces;
using Common.Models.Cloudian;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.Cloudian
{
    /// <summary>
    /// Downloader that starts in the RestoreFromS3 state and lets only bucket and key not-found
    /// errors escape its exception hook.
    /// </summary>
    public class CloudianTransferUtilityDownloader : S3TransferUtilityDownloader<CloudianDownloadProgress>
    {
        public CloudianTransferUtilityDownloader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long expectedFileSize, string jobMetaInfo,
                    int maxRetryCount, int throttlingRetryTimeoutSec)
            : base(log, configuration, s3Client, bucketName, filePath, expectedFileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec)
        {
            // The base constructor has already run at this point, so this value replaces any state
            // the base constructor set.
            downloadProgressState = CloudianDownloadProgressState.RestoreFromS3;
        }

        protected override void HandleTransferUtilityDownloadException(Exception e)
        {
            // Other exceptions are neither logged nor rethrown by this hook.
            if (e is CloudianBucketKeyNotFoundException || e is CloudianBucketNotFoundException || e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                log.LogError(e.Message);
                throw e;
            }
        }

        protected override async Task ValidateKeyNameAndBucketAsync(IAmazonS3 amazonS3, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            var validationManager = new CloudianCloudInteractionValidationManager(log, configuration);
            await validationManager.ValidateKeyNameAndBucketAsync(amazonS3, bucketName, keyName, cancellationToken);
        }
    }
}
