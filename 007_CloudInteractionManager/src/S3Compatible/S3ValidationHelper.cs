/*
 * Runs static checks before S3 transfers: that credential fields are non-empty, that the local
 * download folder exists, and that a bucket and key exist remotely. The key checks list objects
 * under the key as a prefix, match the exact key, and translate selected AmazonS3Exception error
 * codes into this module's exceptions. ValidateKeyNameAndBucketAsync runs the key lookup first and
 * then lists the account's buckets to confirm the bucket name. Two private helpers, a
 * bucket-location query and a trial multipart upload, report failure by returning false instead of
 * throwing.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Common.Helpers;
using Common.Interfaces;
using CloudInteractionManager.S3Compatible.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Util;
using Amazon.Runtime.Internal;
using Amazon;

namespace CloudInteractionManager.S3Compatible
{
    /// <summary>
    /// NOTE: For some reasons S3 CompatibleList bucket operation can return NullReferenceException in '.S3Objects' argument - we think that a reason - 
    /// Some problem in our code or old buckets.
    /// Changing the request parameters solved the problem:
    /// var listObjectsRequest = new ListObjectsRequest
    /// { BucketName = bucketName };
    /// Also we try to change: ENUM bucket.S3Objects to collection: bucket.S3Objects.ToList();
    /// and select object by LINQ: var s3Object = bucket.S3Objects.Where(s => s.Key == keyName).ToList()[0];
    /// But it didn't help
    /// </summary>
    public static class S3ValidationHelper
    {
        /// <summary>
        /// Check that specified credential are not empty
        /// </summary>
        /// <param name="accessKey">Access Key</param>
        /// <param name="secretKey">Secret Key</param>
        /// <param name="bucket">S3 Bucket</param>
        /// <param name="loginRegion">Login Region</param>
        public static void CheckCredentilasForEmptiness(string accessKey, string secretKey, string bucket, string loginRegion)
        {
            // The checks run in this order, so only the first empty value is reported. The single
            // string argument goes into the exception's ParamName.
            if (string.IsNullOrEmpty(accessKey))
                throw new ArgumentNullException("Access key is not supplied");
            if (string.IsNullOrEmpty(secretKey))
                throw new ArgumentNullException("Secret key is not supplied");
            if (string.IsNullOrEmpty(bucket))
                throw new ArgumentNullException("Bucket name is not supplied");
            if (string.IsNullOrEmpty(loginRegion))
                throw new ArgumentNullException("Login region is not supplied");
        }

        /// <summary>
        /// Validate the specified path for downloaded key
        /// </summary>
        /// <param name="downloadPath"></param>
        public static void ValidateDownloadPath(string downloadPath)
        {
            // Only the directory derived from the path must exist; the file itself is not checked.
            var downloadDirectory = FileHelper.GetDirectoryName(downloadPath);

            if (!Directory.Exists(downloadDirectory))
            {
                throw new DirectoryNotFoundException("Download directory not exist. Invalid download path: '" + downloadDirectory + "'");
            }
        }

        public static async Task ValidateKeyNameAndBucketAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            // Because the key lookup runs first, a missing bucket is usually reported from that
            // listing, as S3BucketNotFoundException, before the bucket list is ever fetched.
            await GetFileSizeFromCloudAsync(s3Client, bucketName, keyName, cancellationToken);
            await CheckIfBucketExistAsync(s3Client, bucketName, cancellationToken);
        }

        public static async Task<long> GetFileSizeFromCloudAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            try
            {
                // The prefix filter narrows the listing on the server, which returns at most 1000
                // keys per page by default. The exact key sorts first among the keys sharing its
                // prefix, so it always lands on the first page; for example, "a.txt" comes before
                // "a.txt.bak".
                var listObjectsRequest = new ListObjectsRequest    // LINQ Where won't execute on server
                { BucketName = bucketName, Prefix = keyName };

                var listObjectResponse = await s3Client.ListObjectsAsync(listObjectsRequest, cancellationToken);

                // Keys are unique within a bucket, so SingleOrDefault finds at most one match. The
                // returned Size is the object's length in bytes.
                var s3Object = listObjectResponse?.S3Objects.SingleOrDefault(s => s.Key == keyName);

                if (s3Object != null)
                    return s3Object.Size;

                // This is not an AmazonS3Exception, so it leaves the method unchanged and is not
                // caught below.
                throw new S3BucketKeyNotFoundException($"File with key '{keyName}' wasn't found in bucket '{bucketName}'.");
            }
            catch (AmazonS3Exception ex)
            {
                // Only these three codes are converted, and the new exceptions carry just the
                // message, not the original exception. Any other code is rethrown with its
                // original stack trace.
                if (ex.ErrorCode == "NoSuchBucket")
                    throw new S3BucketNotFoundException(ex.Message);
                if (ex.ErrorCode == "BadGateway")
                    throw new BadGatewayException(ex.Message);
                if (ex.ErrorCode == "InvalidAccessKeyId")
                    throw new InvalidCredentialsException(ex.Message);
                throw;
            }
            catch (HttpErrorResponseException)
            {
                throw;
            }
        }

        public static async Task CheckIfBucketExistAsync(IAmazonS3 s3Client, string bucketName, CancellationToken cancellationToken)
        {
            // An empty bucket list makes All return true, so the method throws. The name
            // comparison is exact and case-sensitive.
            var buckets = await s3Client.ListBucketsAsync(new ListBucketsRequest(), cancellationToken);

            if (buckets.Buckets.All(s => s.BucketName != bucketName))
                throw new S3BucketNotFoundException($"Bucket with name '{bucketName}' was not found.");
        }

        private static bool GetBucketLocation(IAmazonS3 s3Client, string bucketName, out S3Region region)
        {
            region = null;
            try
            {
                GetBucketLocationRequest request = new GetBucketLocationRequest { BucketName = bucketName };
                // Blocks on the async call through Result. Any exception, including an
                // AggregateException wrapping a service error, yields false with region left null.
                GetBucketLocationResponse response = s3Client.GetBucketLocationAsync(request).Result;
                region = response.Location;
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        private static async Task<bool> TryMultipartUpload(Common.Interfaces.ILog logger, IAmazonS3 s3Client, string bucket)
        {
            // 5,242,980 bytes, which is 100 bytes more than 5 MiB.
            const int fileSize = 5242980;   // Recommended fileSize
            string tempFilePath = null;

            try
            {
                // The temp file's name becomes the object key.
                tempFilePath = FileHelper.CreateEmptyFile(fileSize);    // So this file will not be uploaded to cloud, just will serve for multipart upload taking

                var key = Path.GetFileName(tempFilePath);

                InitiateMultipartUploadRequest initMultipartUploadRequest = new InitiateMultipartUploadRequest()
                {
                    BucketName = bucket,
                    Key = key
                };

                InitiateMultipartUploadResponse multipartUpload = await s3Client.InitiateMultipartUploadAsync(initMultipartUploadRequest);

                // A single part, numbered 1 and marked last, covers the whole file from position
                // 0.
                UploadPartRequest uploadPartRequest = new UploadPartRequest
                {
                    UploadId = multipartUpload.UploadId,
                    BucketName = bucket,
                    Key = key,
                    PartNumber = 1,
                    FilePath = tempFilePath,
                    PartSize = fileSize,
                    FilePosition = 0,
                    IsLastPart = true
                };

                await s3Client.UploadPartAsync(uploadPartRequest);

                // Aborting discards the uploaded part, so no object remains. True means
                // initiation, the part upload and the abort all succeeded.
                await s3Client.AbortMultipartUploadAsync(bucket, key, multipartUpload.UploadId);

                return true;
            }
            catch (Exception)
            {
                // Any failure at any step, including file creation, is reported only as false.
                return false;
            }
            finally
            {
                // Runs on both paths. Deletion errors are logged rather than thrown, so they never
                // change the returned result.
                FileHelper.SafeDelete(tempFilePath, out var errorMessage);
                if (errorMessage != null)
                    logger.LogError($"TryMultipartUpload:: Safe deletion of file by path '{tempFilePath}' failed. Message: {errorMessage}");
            }
        }

        public static async Task CheckIfKeyExist(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
        {
            try
            {
                var listObjectsRequest = new ListObjectsRequest
                { BucketName = bucketName, Prefix = keyName };

                var listObjectResponse = await s3Client.ListObjectsAsync(listObjectsRequest, cancellationToken);
                // Uses the same prefix listing as GetFileSizeFromCloudAsync, but tests membership
                // in the list of keys rather than reading a size.
                var objectKeys = listObjectResponse?.S3Objects.Select(s => s.Key).ToList();

                if (!objectKeys.Contains(keyName))
                {
                    throw new S3BucketKeyNotFoundException($"Key name '{keyName}' not exist in bucket '{bucketName}'");
                }
            }
            catch (AmazonS3Exception ex)
            {
                // NoSuchBucket and PermanentRedirect, which S3 returns when a bucket must be
                // reached through another endpoint, both become S3BucketNotFoundException. Any
                // other AmazonS3Exception code falls through the catch, and the method returns
                // without error.
                if (ex.ErrorCode == "NoSuchBucket")
                    throw new S3BucketNotFoundException(ex.Message);
                if(ex.ErrorCode == "PermanentRedirect")
                    throw new S3BucketNotFoundException(ex.Message); ;


            }
        }
    }


}
