/*
 * Holds limits and error-code strings for S3 transfers: part and object size caps, part counts, a
 * task-list length, and the error codes returned in S3 error responses.
 */
namespace CloudInteractionManager
{
    public class AWSConstants
    {
        public const long MaxPartsPerDownloadAllowed = 10000;
        public const long MaxPartsPerUploadAllowed = 10000;
        public const string BucketNotFoundMessage = "The specified bucket does not exist";
        public const int UploadPartTasksMaxLength = 32;
        /// <summary>
        /// 5242880 bytes is 5 MiB (5 × 1024 × 1024).
        /// </summary>
        public const long MinimalPartSizeForMultipartUpload = 5242880;
        public const int MaxPartsCount = 1000;
        /// <summary>
        /// 5368709120 bytes is 5 GiB, and 5497558138880 on the next line is 5 TiB.
        /// </summary>
        public const long AWSMaxUploadpartSize = 5368709120;
        public const long AWSMaxObjectSizeAllowed = 5497558138880;



        //***Error codes***
        public const string BucketNotFoundErrorCode = "NoSuchBucket";
        /// <summary>
        /// Each value must match the service's error code string exactly, including its case.
        /// </summary>
        public const string PermanentRedirectErrorCode = "PermanentRedirect";
        public const string BadGatewayErrorCode = "BadGateway";
        public const string KeyNotFoundErrorCode = "NoSuchKey";
        public const string InvalidAccessKeyIdCode = "InvalidAccessKeyId";
        public const string SignatureDoesNotMatchErrorCode = "SignatureDoesNotMatch";
        public const string ForbiddenErrorCode = "Forbidden";
    }
}
