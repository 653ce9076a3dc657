/*
 * Specializes the S3 transfer-utility downloader for ActiveScale. It sets the initial progress
 * state, lets missing-bucket and missing-key errors escape after logging, and uses the ActiveScale
 * validation manager to check the key and bucket.
 */
using System.Threading.Tasks;
using System;
using CloudInteractionManager.ActiveScale.Exceptions;
using Common.Models;
using Common.Models.ActiveScale;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Microsoft.Extensions.Configuration;
using Amazon.S3;
using Common.Interfaces;

namespace CloudInteractionManager.ActiveScale
{
    public class ActiveScaleTransferUtilityDownloader : S3TransferUtilityDownloader<ActiveScaleDownloadProgress>
    {
        #region public methods
        public ActiveScaleTransferUtilityDownloader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long expectedFileSize, string jobMetaInfo, int maxRetryCount, int throttlingRetryTimeoutSec)
             : base(log, configuration, s3Client, bucketName, filePath, expectedFileSize, jobMetaInfo, maxRetryCount, throttlingRetryTimeoutSec)
        {
            // Sets the inherited progress state before any download starts, so progress is
            // reported starting from the RestoreFromS3 state.
            downloadProgressState = ActiveScaleDownloadProgressState.RestoreFromS3;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Rethrows missing bucket or key errors in either form, after logging them. Any other
        /// exception returns here, and the base class handles it.
        /// </summary>
        protected override void HandleTransferUtilityDownloadException(Exception e)
        {
            if (e is ActiveScaleBucketKeyNotFoundException || e is ActiveScaleBucketNotFoundException
                            || e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
            {
                this.log.LogError(e.Message);
                throw e;
            }
        }
        /// <summary>
        /// A new validation manager is built for each call, from this instance's log and
        /// configuration.
        /// </summary>
        protected override async Task ValidateKeyNameAndBucketAsync(IAmazonS3 amazonS3, string bucketName, string keyName, System.Threading.CancellationToken cancellationToken)
        {
            var validationManager = new ActiveScaleCloudInteractionValidationManager(this.log, this.configuration);
            await validationManager.ValidateKeyNameAndBucketAsync(amazonS3, bucketName, keyName, cancellationToken);
        }
        #endregion
    }
}
