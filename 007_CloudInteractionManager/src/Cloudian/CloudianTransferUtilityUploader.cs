/*
 * Uploads a file to a Cloudian bucket through the generic S3 transfer-utility uploader, adding
 * only Cloudian-specific behaviour. The constructor passes every setting unchanged to the base
 * class. Bucket and path checks go to a Cloudian validation manager. The exception hook decides
 * which upload errors propagate.
 */
using CloudInteractionManager.Cloudian.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Amazon.S3;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.Cloudian
{
    public class CloudianTransferUtilityUploader : S3TransferUtilityUploader<CloudianUploadProgress>
    {
        public CloudianTransferUtilityUploader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath,
                                       long uploadPartSize, int maxRetryCount, int throttlingRetryTimeout, string jobMetaInfo)
                                       : base(log, configuration, s3Client, bucketName, filePath, uploadPartSize, maxRetryCount, throttlingRetryTimeout, jobMetaInfo)
        {
        }

        /// <summary>
        /// A new validation manager is built on each call from the inherited log and configuration.
        /// Any exception it raises reaches the caller unchanged.
        /// </summary>
        public override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 amazonS3, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            CloudianCloudInteractionValidationManager validationManager =
            new CloudianCloudInteractionValidationManager(log, configuration);

            await validationManager.ValidateFilePathAndBucketsAsync(amazonS3, filePath, bucketName, cancellationToken);
        }

        protected override void HandleTransferUtilityUploadException(Exception e)
        {
            // Only these three exception types are logged and rethrown. Any other exception makes
            // this method return normally, leaving the outcome to the calling base code.
            if (e is FileNotFoundException || e is CloudianBucketNotFoundException || e is S3BucketNotFoundException)
            {
                log.LogError(e.Message);
                throw e;
            }
        }
    }
}
