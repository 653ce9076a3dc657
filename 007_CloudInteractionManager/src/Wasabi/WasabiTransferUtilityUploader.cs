/*
 * Wasabi version of the S3 transfer-utility uploader. It validates the file path and bucket
 * through the Wasabi validation manager and rethrows missing-file and missing-bucket errors. All
 * other upload work and exception handling stay in the base class.
 */
using Amazon.S3;
using Common.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using Microsoft.Extensions.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.IO;
using CloudInteractionManager.Wasabi.Exceptions;
using CloudInteractionManager.S3Compatible.Exceptions;

namespace CloudInteractionManager.Wasabi
{
    public class WasabiTransferUtilityUploader : S3TransferUtilityUploader<WasabiUploadProgress>
    
    {
        public WasabiTransferUtilityUploader(ILog log, IConfiguration configuration, IAmazonS3 s3Client, string bucketName, string filePath, long uploadPartSize, 
            int maxRetryCount, int throttlingRetryTimeout, string jobMetaInfo)
            : base(log, configuration, s3Client, bucketName, filePath, uploadPartSize,  maxRetryCount, throttlingRetryTimeout, jobMetaInfo)
        {            
        }

        public override async Task ValidateFilePathAndBucketsAsync(IAmazonS3 amazonS3, string filePath, string bucketName, CancellationToken cancellationToken)
        {
            var cloudInteractionValidationMgr = new WasabiCloudInteractionValidationManager(log, configuration);
            // A new validation manager per call; its exceptions propagate unchanged.
            await cloudInteractionValidationMgr.ValidateFilePathAndBucketsAsync(amazonS3, filePath, bucketName, cancellationToken);
        }

        protected override void HandleTransferUtilityUploadException(Exception e)
        {
            // Only these three types stop the upload here; any other exception returns so the base
            // class decides whether to retry.
            if (e is FileNotFoundException || e is WasabiBucketNotFoundException || e is S3BucketNotFoundException)
            {
                log.LogError(e.Message);
                throw e;
            }
        }
    }
}
