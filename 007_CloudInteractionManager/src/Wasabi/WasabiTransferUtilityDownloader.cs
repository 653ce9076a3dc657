/*
 * Wasabi version of the S3 transfer-utility downloader. The base class performs the download. This
 * class sets the starting progress state, validates key and bucket through the Wasabi validation
 * manager and decides which exceptions end the download immediately.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Common.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.Models.Wasabi;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using CloudInteractionManager.Wasabi.Exceptions;

namespace CloudInteractionManager.Wasabi
{
    public class WasabiTransferUtilityDownloader : S3TransferUtilityDownloader<WasabiDownloadProgress>
    {        
        public WasabiTransferUtilityDownloader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long expectedFileSize, string jobMetaInfo,
                    int maxRetryCount, int throttlingRetryTimeoutSec)
            : base(log, configuration, s3Client, bucketName, filePath, expectedFileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec)
        {
            // Assigned after the base constructor has run, so it replaces any state the base class
            // set there.
            downloadProgressState = WasabiDownloadProgressState.RestoreFromS3;
        }

        protected override void HandleTransferUtilityDownloadException(Exception e)
        {
            // Tests only the exception itself, not its inner exceptions; not-found errors are
            // logged and rethrown, and anything else returns so the base class handles it.
            if (e is WasabiBucketKeyNotFoundException || e is WasabiBucketNotFoundException || e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                log.LogError(e.Message);
                throw e;                
            }
        }

        protected override async Task ValidateKeyNameAndBucketAsync(IAmazonS3 amazonS3, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            // A new validation manager per call; its exceptions propagate unchanged.
            var cloudInteractionValidationMgr = new WasabiCloudInteractionValidationManager(log, configuration);
            await cloudInteractionValidationMgr.ValidateKeyNameAndBucketAsync(amazonS3, bucketName, keyName, cancellationToken);
        }
    }
}
