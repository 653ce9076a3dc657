/*
 * Downloads an S3 object through the shared TransferUtility-based downloader, adding the AWS
 * validation manager and the set of failures that must stop the download. Not-found exceptions are
 * logged and rethrown from the handler, and every other exception returns normally from it.
 */
using Amazon.S3;
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common;
using Common.Interfaces;
using Common.Models.AWS;
using Microsoft.Extensions.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.AWS.S3
{
    /// <summary>
    /// Class to control downloads from S3 bucket using TransferUtility.
    /// </summary>
    public class AWSTransferUtilityDownloader : S3TransferUtilityDownloader<AWSDownloadProgress>
    {
        public AWSTransferUtilityDownloader(ILog log, IConfiguration configuration,
            IAmazonS3 s3Client, string bucketName, 
            string filePath, long expectedFileSize, string jobMetaInfo, 
            int maxRetryCount, int throttlingRetryTimeoutSec)
            : base(log, configuration, s3Client, bucketName, filePath, expectedFileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec)
        {
            // Progress reports from this downloader start in the RestoreFromS3 state.
            this.downloadProgressState = AWSDownloadProgressState.RestoreFromS3;
        }

        protected override void HandleTransferUtilityDownloadException(System.Exception e)
        {
            // Both the AWS and the generic S3 not-found variants are matched, so either kind of
            // failure stops the download.
            if (e is AWSBucketKeyNotFoundException ||
                e is AWSBucketNotFoundException ||
                e is S3BucketNotFoundException ||
                e is S3BucketKeyNotFoundException)
            {
                // Exit the loop and go to logging and job termination phase.
                this.log.LogError(e.Message);
                throw e;
            }
        }

        protected override async Task ValidateKeyNameAndBucketAsync(Amazon.S3.IAmazonS3 amazonS3, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            // A new validation manager is created on each call from the current log and
            // configuration, and its exceptions propagate to the caller.
            await new AWSCloudInteractionValidationManager(this.log, this.configuration).ValidateKeyNameAndBucketAsync(amazonS3, bucketName, keyName, cancellationToken);
        }
    }
}
