/*
 * Gathers the string and numeric constants needed to speak the Backblaze B2 native API. They cover
 * size and count limits, the API host, content types, HTTP header names, command names, JSON
 * property names and the error code strings the service returns. Nothing here holds state or runs
 * logic. Callers combine these pieces into requests and compare response codes against them.
 */
namespace BackBlazeReplicatorLogic
{
    public class BackBlazeConstants
    {
        /// <summary>
        /// A negative value, so it cannot be confused with a real file count.
        /// </summary>
        public const int GetAllFiles = -1;
        /// <summary>
        /// Part listings are requested in pages of at most this many entries, and
        /// DefaultGetPartsCount is the smaller size used when none is given.
        /// </summary>
        public const int MaxGetPartsCount = 1000;
        public const int DefaultGetPartsCount = 100;
        public const int GetFilesmaxFilesCount = 1000;
        /// <summary>
        /// 5242880 bytes is 5 MiB, and MaxPartSize below is 5368709120 bytes, or 5 GiB.
        /// </summary>
        public const long MinPartSize = 5242880;
        public const long MaxPartSize = 5368709120;
        public const int MaxPartsperUploadAllowed = 10000;
        /// <summary>
        /// 10995116277760 bytes is 10 TiB.
        /// </summary>
        public const long BackBlazeMaxObjectSizeAllowed = 10995116277760;
        /// <summary>
        /// Measured in hours, so 12 means twelve hours from the time of authorization.
        /// </summary>
        public const int TimeOfTokenLifeInHours = 12;

        // Addresses
        public const string BackBlaze2ApiAddress = "https://api.backblazeb2.com";


        // Content types
        public const string AutoDetectB2ContentType = "b2/x-auto";
        public const string JsonContentType = "application/json; charset=utf-8";

        // Strings constants
        public const string Version1 = "v1";
        public const string B2Api = "b2api";
        public const string AuthorizeUrl = "https://api.backblazeb2.com";

        // Sha1 current constants
        public const string DoNotVerifySha1 = "do_not_verify";


        public const string AuthorizationHeader = "Authorization";
        public const string FileNameHeader = "X-Bz-File-Name";
        public const string ContentSha1Header = "X-Bz-Content-Sha1";
        public const string ContentTypeHeader = "Content-Type";
        public const string ContentLengthHeader = "Content-Length";

        /// <summary>
        /// Upload-part requests carry the part number in this header alongside the file headers
        /// above.
        /// </summary>
        public const string PartNumberHeader = "X-Bz-Part-Number";

        // Command names
        public const string B2AuthorizeAccountCommand = "b2_authorize_account";
        public const string GetUploadUrlCommand = "b2_get_upload_url";
        public const string B2ListBucketsCommand = "b2_list_buckets";
        public const string StartLargeFileCommand = "b2_start_large_file";
        public const string GetUploadPartUrlCommand = "b2_get_upload_part_url";
        public const string FinishLargeFileCommand = "b2_finish_large_file";
        public const string GetListUnfinishedlargeFilesCommand = "b2_list_unfinished_large_files";
        public const string CancelLargeFileCommand = "b2_cancel_large_file";
        public const string B2ListpartsCommand = "b2_list_parts";
        public const string B2ListFileNamesCommand = "b2_list_file_names";
        public const string B2UpdateBucketCommand = "b2_update_bucket";
        public const string B2DeleteFileVersion = "b2_delete_file_version";

        // Propery names
        public const string BucketId = "bucketId";
        public const string FileId = "fileId";
        public const string FileName = "fileName";
        public const string ContentType = "contentType";
        public const string AccountId = "accountId";
        public const string StartPartNumber = "startPartNumber";
        public const string MaxPartCount = "maxPartCount";
        public const string StartFileName = "startFileName";
        public const string MaxFilesCount = "maxFileCount";
        public const string Prefix = "prefix";
        /// <summary>
        /// Holds the same key string as MaxFilesCount, so either constant produces the same JSON
        /// property.
        /// </summary>
        public const string MaxFileCount = "maxFileCount";
        public const string RangeHeaderName = "Range";
        /// <summary>
        /// allPublic and allPrivate are the values sent under the bucketType property.
        /// </summary>
        public const string AllPublic = "allPublic";
        public const string AllPrivate = "allPrivate";
        public const string DaysFromHidingToDeleting = "daysFromHidingToDeleting";
        public const string DaysFromUploadingToHiding = "daysFromUploadingToHiding";
        public const string FileNamePrefix = "fileNamePrefix";
        public const string BucketInfo = "bucketInfo";
        public const string BucketName = "bucketName";
        public const string BucketType = "bucketType";
        public const string LifecycleRules = "lifecycleRules";

        //***Exception prefixes***
        public const string Unauthorized = "unauthorized";
        public const string MissingPhoneNumber = "missing_phone_number";
        public const string BadAuthToken = "bad_auth_token";
        public const string RequestTimeout = "request_timeout";
        public const string ServiceUnavailable = "service_unavailable";
        public const string InternalError = "internal_error";
        public const string DownloadCapExceeded = "download_cap_exceeded";
        public const string CapExceed = "cap_exceeded";
        public const string StorageCapExceeded = "storage_cap_exceeded";
        public const string BadRequest = "bad_request";
        public const string TooManyRequests = "too_many_requests";
        public const string NotFoundException = "not_found";
        public const string NotFoundResponsePhrase = "NotFound";
        public const string BadJsonException = "bad_json";
        public const string UnknownCodeException = "unknown_code";
        public const string InvalidApplicationKey = "invalid_application_key";
        public const string PoorAccountStandingErrorCode = "PoorAccountStanding";

    }
}
