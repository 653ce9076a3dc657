/*
 * Wraps the B2 native API (v1) over HTTP for one account and one default bucket. Most operations
 * build a small JSON body and an Authorization header, POST them through BackBlazeRequestGenerator
 * to a path under the ApiUrl from authorization, deserialize the JSON reply with ConverterHelper,
 * log it and return a model. Initialize has to finish before any call that reads the authorization
 * model: it reuses or renews a token held in a static per-account cache shared by all instances.
 * Large files go StartlargeFileUpload, GetUploadPartUrl, UploadPart for each byte range, then
 * FinishlargeFileUploading with the part SHA1s. Failures are sorted by type and turned into
 * BackBlaze-specific exceptions by HandleWebException,
 * AnalizeErrorMessageAndThrowBackBlazeHttpException and HandleException.
 */
using CloudInteractionManager.BackBlaze.Client.Http;
using CloudInteractionManager.BackBlaze.EventsOperationsMetadata;
using CloudInteractionManager.BackBlaze.Exceptions;
using CloudInteractionManager.BackBlaze.Interfaces;
using Common.Exceptions;
using Common.Extensions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.BackBlaze;
using Common.Streams;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.BackBlaze.Client
{
    /// <inheritdoc />
    public class BackBlazeOperationsClient : IBackBlazeClient
    {
        /// <summary>
        /// Appended to the operation name in the info line that most public operations log when
        /// they begin.
        /// </summary>
        private const string CommandExecutionStartedMessage = "command execution started";

        /// <summary>
        /// Configuration key of the address b2_authorize_account is sent to, for example
        /// http://127.0.0.1:8180 for the B2 stand-in. Unset or empty, the public address is used.
        /// </summary>
        public const string AuthorizeUrlConfigurationKey = "BackBlazeAuthorizeUrl";

        /// <summary>
        /// The configuration the authorize address is read from. The BackBlaze classes that get the
        /// service configuration hand it over here; while it is null the public address is used.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        /// <summary>
        /// One cache for the whole process, shared by every instance and keyed by account id.
        /// Initialize creates it on first use. Each entry holds the authorization model plus the
        /// application key and creation time that Initialize checks before it reuses the token.
        /// </summary>
        private static ConcurrentDictionary<string, BackBlazeAuthorizationModel> authorizeAccountCredentials;
        /// <summary>
        /// Sends every HTTP request. This class only builds paths, headers and bodies for it and
        /// parses the strings it returns.
        /// </summary>
        private BackBlazeRequestGenerator requestGenerator;
        /// <summary>
        /// Set only by Initialize. Every operation except DownloadFileByName reads ApiUrl and
        /// AuthorizationToken from it without calling Initialize, so Initialize must have completed
        /// on this instance first.
        /// </summary>
        private BackBlazeAuthorizationModel authorizationModel;
        /// <summary>
        /// Placed into every request path as "/b2api/" + apiVersion + "/b2_...". Both constructors
        /// set it to "v1".
        /// </summary>
        private string apiVersion;
        private string accountId;
        private string applicationKey;
        /// <summary>
        /// The instance's own bucket. UploadFile uploads to it, DownloadFileByName builds its path
        /// from it and FinishlargeFileUploading names it in its log. Other operations take a bucket
        /// name as a parameter.
        /// </summary>
        private string bucketname;
        /// <summary>
        /// Passed unchanged to the request generator on every request this instance sends.
        /// </summary>
        private TimeSpan currentTimeout;
        private ILog logger;

        /// <summary>
        /// BackbLazeOperationsClient
        /// </summary>
        /// <param name="logger">logger</param>
        /// <param name="credentials">credentials</param>
        /// <param name="timeout">timeout</param>
        public BackBlazeOperationsClient(ILog logger, BackBlazeAuthModel credentials, TimeSpan timeout)
        {
            // Copies the credential fields one by one. Later changes to the credentials object are
            // not seen by this instance.
            this.accountId = credentials.AccountID;
            this.applicationKey = credentials.ApplicationKey;
            this.bucketname = credentials.BucketName;
            this.requestGenerator = new BackBlazeRequestGenerator();
            this.apiVersion = "v1";
            this.currentTimeout = timeout;
            this.logger = logger;
        }

        /// <summary>
        /// BackbLazeOperationsClient
        /// </summary>
        /// <param name="logger">logger</param>
        /// <param name="accountId">account id</param>
        /// <param name="accountKey">account key</param>
        /// <param name="bucketName">bukcet name</param>
        public BackBlazeOperationsClient(ILog logger, string accountId, string accountKey, string bucketName)
        {
            // Unlike the other constructor, this one does not assign currentTimeout, so it keeps
            // the default TimeSpan value and that value is what requests from this instance pass
            // on.
            this.accountId = accountId;
            this.applicationKey = accountKey;
            this.bucketname = bucketName;
            this.requestGenerator = new BackBlazeRequestGenerator();
            this.apiVersion = "v1";
            this.logger = logger;
        }

        /// <inheritdoc />
        public async Task<BackBlazeAuthorizationModel> Initialize()
        {
            // Decides among a first authorization, a renewal and reuse of the cached token.
            // Whichever path runs, the result is also stored in the instance field.
            try
            {
                BackBlazeAuthorizationModel authorizationModel = null;
                // On the very first call in the process the cache does not exist yet. It is
                // created empty and then filled with a fresh authorization.
                if (authorizeAccountCredentials == null)
                {
                    authorizeAccountCredentials = new ConcurrentDictionary<string, BackBlazeAuthorizationModel>();
                    authorizationModel = await AuthorizeAccountAndAddOrUpdateAuthorizeAccountCredentials();
                }
                else
                {
                    // No entry for this account id yet, so this instance authorizes and adds one.
                    if (!authorizeAccountCredentials.ContainsKey(accountId))
                    {
                        authorizationModel = await AuthorizeAccountAndAddOrUpdateAuthorizeAccountCredentials();
                    }
                    else
                    {
                        // Reads the creation time of the cached entry for this account. The
                        // Where/Select over the dictionary gives the same value as a plain lookup
                        // by key.
                        var tokenCreationTime = authorizeAccountCredentials.Where(r => r.Key == accountId).Select(s => s.Value.TokenCreationTime).FirstOrDefault();
                        // DateTime.Now is local time. AuthorizeAccount stamps TokenCreationTime
                        // with the same clock, so the difference is consistent.
                        var timeSinceTokenCreation = DateTime.Now.Subtract(tokenCreationTime);

                        // Authorizes again when this instance's key differs from the key cached
                        // for the same account, or when the token is more than 12 hours old.
                        // Example: a token stamped at 08:00 is reused at 19:59; at 20:30 it is
                        // 12.5 hours old and is replaced.
                        if ((applicationKey != authorizeAccountCredentials[accountId].ApplicationKey) || timeSinceTokenCreation > TimeSpan.FromHours(12))
                        {
                            // When the token is both old and the key has changed, the log gives
                            // the expiry reason.
                            var message = timeSinceTokenCreation > TimeSpan.FromHours(12) ? "Authorization token expired. Authorize account method started" :
                           "Credentials were changed. Authorization token will be recreated using new credentials";
                            logger.LogInfo(message);
                            authorizationModel = await AuthorizeAccountAndAddOrUpdateAuthorizeAccountCredentials();
                            logger.LogInfo("New authorization token created");
                        }
                        else
                        {
                            // The key matches and the token is younger than 12 hours, so the
                            // cached model is shared without a network call.
                            authorizationModel = authorizeAccountCredentials[accountId];
                        }
                    }
                }

                // Operations read ApiUrl, AuthorizationToken and AccountId from this field, so it
                // must be set before any of them runs.
                this.authorizationModel = authorizationModel;

                return authorizationModel;
            }
            catch (Exception ex)
            {
                // HandleException either throws a more specific exception itself or returns the
                // original, which is then thrown here.
                throw HandleException(ex);
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeBucketModel> GetBucketByName(string bucketName, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("GetBucketByName " + CommandExecutionStartedMessage);
                // The path is built from the ApiUrl returned by b2_authorize_account, not from a
                // fixed host.
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_list_buckets";

                // b2_list_buckets gets only the account id, so every bucket of the account comes
                // back and the name filter runs below, on the client.
                var requestContentJson = JSON("accountId", authorizationModel.AccountId);

                // The JSON is turned into UTF-8 bytes and wrapped in a MemoryStream because the
                // request generator takes the body as a stream.
                var requestContent = Encoding.UTF8.GetBytes(requestContentJson.ToString());
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                string jsonResult = null;

                using (var stream = new MemoryStream(requestContent))
                {
                    jsonResult = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                var allBuckets = ConverterHelper.FromJson<BackBlazeBuckets>(jsonResult);

                // Uses an exact, case-sensitive comparison and takes the first match.
                var bucket = allBuckets.Buckets.FirstOrDefault(s => s.BucketName == bucketName);

                if (bucket == null)
                {
                    // Thrown inside the try, so it passes through the general catch and
                    // HandleException before it reaches the caller.
                    throw new BackBlazeBucketNotFoundException($"Bucket with name {bucketName} not found");
                }

                logger.LogInfo($"AccountId: {bucket.AccountId}, BucketId: {bucket.BucketId}, Bucket name: {bucket.BucketName}");

                return bucket;
            }
            catch (WebException exception)
            {
                // WebExceptions are translated from their HTTP response. HandleWebException may
                // also throw a cancellation or connection exception itself instead of returning
                // one.
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                // The message of this exception is parsed as the B2 error JSON, and the code found
                // in it picks the exception type that is thrown.
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <summary>
        /// Uploads a whole file in one request: look up the instance bucket, get an upload URL and
        /// token for it, then POST the file body to that URL.
        /// </summary>
        public async Task<BackBlazeUploadFileResult> UploadFile(string filePath, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("UploadFile " + CommandExecutionStartedMessage);
                // Uses the bucket name given at construction, not a parameter.
                var bucket = await GetBucketByName(bucketname, cancellationToken);
                // The upload URL comes with its own token, which replaces the account token in the
                // upload headers below.
                var uploadUrlRes = await GetUploadUrl(bucket.BucketId);
                // Only the file name part of the local path becomes the object name in the bucket.
                var filename = FileHelper.GetFileName(filePath);
                logger.LogInfo($"BucketId: {uploadUrlRes.BucketId}, UploadUrl: {uploadUrlRes.UploadUrl}");

                // The name is URL-encoded as B2 requires for X-Bz-File-Name. "do_not_verify" tells
                // B2 not to check a SHA1 for the body, and "b2/x-auto" lets B2 choose the content
                // type.
                var headers = Headers(
                    "Authorization", uploadUrlRes.AuthorizationToken,
                    "X-Bz-File-Name", WebHelper.EncodeUrlPart(filename),
                    "X-Bz-Content-Sha1", "do_not_verify",
                    "Content-Type", "b2/x-auto");

                string jsonResult = null;
                using (var fileStream = FileHelper.OpenRead(filePath))
                {
                    // The ranged stream covers the whole file, from offset 0 for Length bytes.
                    var rangedStream = new RangedStreamForRead(fileStream, 0, fileStream.Length);

                    jsonResult = await requestGenerator.CreateRequestAndGetResponseAsString(uploadUrlRes.UploadUrl, rangedStream, HttpMethod.Post, headers, currentTimeout, cancellationToken);
                }

                // Parses the reply into the file id and name that the log line and the caller use.
                var uploadFileRes = ConverterHelper.FromJson<BackBlazeUploadFileResult>(jsonResult);

                logger.LogInfo($"File id: {uploadFileRes.FileId}, File name: {uploadFileRes.FileName}");

                return uploadFileRes;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeStartLargeFileUploadResult> StartlargeFileUpload(string filePath, string bucketName, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("StartlargeFileUpload " + CommandExecutionStartedMessage);
                // Begins a large file. The file id in the reply identifies it in the part, finish,
                // list-parts and cancel calls.
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_start_large_file";
                // Each call looks the bucket up again by name, which costs one extra
                // b2_list_buckets request.
                var bucketId = (await GetBucketByName(bucketName, cancellationToken)).BucketId;
                var filename = FileHelper.GetFileName(filePath);

                // The content type is "b2/x-auto" here as well, so B2 picks it from the file name.
                var requestJsonContent = JSON(
                    "bucketId", bucketId,
                    "fileName", filename,
                    "contentType", "b2/x-auto");

                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                string jsonRes = string.Empty;
                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                // The file id in this result is what GetUploadPartUrl and FinishlargeFileUploading
                // must be given.
                var res = ConverterHelper.FromJson<BackBlazeStartLargeFileUploadResult>(jsonRes);

                logger.LogInfo($"File name: {res.FileName}, File id: {res.FileId}, Bucket id: {res.BucketId}");
                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeGetUploadPartUrlResponse> GetUploadPartUrl(string filePath, string fileId, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo($"GetUploadPartUrl " + CommandExecutionStartedMessage);
                // Gets an upload URL and token for parts of one large file. The body sent is only
                // the file id.
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_get_upload_part_url";
                var requestJsonContent = JSON("fileId", fileId);

                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                string jsonRes = string.Empty;

                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                var res = ConverterHelper.FromJson<BackBlazeGetUploadPartUrlResponse>(jsonRes);
                logger.LogInfo("Upload part url received");
                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeB2UploadPartResponse> UploadPart(
            BackBlazeGetUploadPartUrlResponse getUploadPartResponse, string filePath, BackBlazeB2UploadPartRequest uploadPartRequest,
            string jobMetaInfo, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("UploadPart " + CommandExecutionStartedMessage);
                // FileHelper works out the byte count from the request's start and end. Both the
                // hash and the upload below use that same count.
                var rangeSize = FileHelper.GetRangeSize(uploadPartRequest.RangeBytesStart, uploadPartRequest.RangeBytesEnd);
                logger.LogInfo("UploadPart:: Upload job id: " + jobMetaInfo + ". File path: " + filePath + "." + $" Part number: {uploadPartRequest.PartNumber}, Range size: {rangeSize}." + $" Range: {uploadPartRequest.RangeBytesStart}-{uploadPartRequest.RangeBytesEnd}");

                // The part is read twice: once to hash it and once to send it.
                var sha = string.Empty;

                using (var fs = FileHelper.OpenReadAccess(filePath))
                {
                    // The SHA1 is computed over exactly the byte range that will be sent. B2
                    // checks it against the received part, and FinishlargeFileUploading later
                    // needs it.
                    sha = HashHelper.CalculateSHA1(new RangedStreamForRead(fs, uploadPartRequest.RangeBytesStart, rangeSize));
                }

                // The token is the part-URL token, not the account token. Part numbers order the
                // parts when the large file is finished.
                var headers = Headers(
                    "Authorization", getUploadPartResponse.AuthorizationToken,
                    "X-Bz-Part-Number", uploadPartRequest.PartNumber,
                    "X-Bz-Content-Sha1", sha);

                string jsonRes = null;

                // A new handle is opened for the upload because hashing read the first stream to
                // the end of the range.
                using (var fs = FileHelper.OpenReadAccess(filePath))
                {
                    var rangedStream = new RangedStreamForRead(fs, uploadPartRequest.RangeBytesStart, rangeSize);
                    // The body is the same ranged view of the file, now sent to the upload URL
                    // returned by GetUploadPartUrl.
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(
                        getUploadPartResponse.UploadUrl, rangedStream, HttpMethod.Post,
                    headers, currentTimeout, cancellationToken);
                }

                // The returned ContentSha1 is B2's hash of what it received. It is logged for each
                // part.
                var res = ConverterHelper.FromJson<BackBlazeB2UploadPartResponse>(jsonRes);
                logger.LogInfo($"{nameof(UploadPart)}:: Upload job id: {jobMetaInfo}. File path: {filePath}. Part with number: {res.PartNumber} uploaded successfully." + " ContentSha1: " + res.ContentSha1);
                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeBucketModel> UpdateBucketLifecycleRules(BackBlazeBucketLifeCycleConfig bucketConfig, CancellationToken cancellationToken)
        {
            try
            {
                // Defaults to an empty prefix, which makes the rule apply to every file in the
                // bucket.
                string fileNamePrefix = string.Empty;
                // The bucket is looked up by the name in the config, so it need not be the
                // instance bucket.
                var bucket = await GetBucketByName(bucketConfig.BucketName, cancellationToken);
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_update_bucket";
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);

                if (!string.IsNullOrEmpty(bucketConfig.FileNamePrefix))
                {
                    fileNamePrefix = bucketConfig.FileNamePrefix;
                }

                // Builds a single lifecycle rule. Through the JSON helper, int day counts become
                // JSON numbers and a null count becomes JSON null.
                var lifecycleRule = JSON(
                    "daysFromHidingToDeleting", bucketConfig.DaysFromHidingToDeleting,
                    "daysFromUploadingToHiding", bucketConfig.DaysFromUploadingToHiding,
                    "fileNamePrefix", fileNamePrefix);

                // bucketType is always sent as "allPrivate". bucketInfo stays JSON null, and
                // lifecycleRules is first null because the JSON helper only writes scalar values.
                var fullRequestJson = JSON(
                    "accountId", authorizationModel.AccountId,
                    "bucketId", bucket.BucketId,
                    "bucketType", "allPrivate",
                    "bucketInfo", null,
                    "lifecycleRules", null);
                // Replaces the placeholder with an array holding the one rule, so any rules the
                // bucket had before are replaced by this single rule.
                fullRequestJson["lifecycleRules"] = new JArray() { lifecycleRule };

                var requestContent = Encoding.UTF8.GetBytes(fullRequestJson.ToString());
                string jsonRes = null;
                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                // b2_update_bucket replies with the bucket, which is returned as it was parsed.
                return ConverterHelper.FromJson<BackBlazeBucketModel>(jsonRes);
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                // Only this method and GetUploadUrl log the raw message before passing it to
                // HandleException.
                logger.LogError(exception.Message);
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeUploadFileResult> FinishlargeFileUploading(List<string> sha1Checksums, string fileId, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("FinishlargeFileUploading " + CommandExecutionStartedMessage);
                // Turns the uploaded parts into one file. It must come after every part has been
                // uploaded.
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_finish_large_file";

                // partSha1Array must list the part hashes in part-number order, first part first,
                // as b2_finish_large_file matches them by position.
                var request = new BackBlazeB2FinishLargeFileRequest
                {
                    fileId = fileId,
                    partSha1Array = sha1Checksums
                };

                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);

                // Serialized through ConverterHelper instead of the JSON helper because the body
                // holds a list, which that helper cannot write.
                var requestContent = ConverterHelper.SerializeObjectToMemoryStream<BackBlazeB2FinishLargeFileRequest>(request).ToArray();

                string jsonRes = null;
                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                var res = ConverterHelper.FromJson<BackBlazeUploadFileResult>(jsonRes);
                // The null-conditional keeps a reply without a body from failing in the log line.
                // The bucket named is the instance bucket.
                logger.LogInfo("File: " + res?.FileName + " was uploaded to bucket: " + bucketname + " successfully!");

                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeUnfinishedlargeFilesResult> GetListOfUnfinishedLargeFiles(string bucketName, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("GetListOfUnfinishedLargeFiles " + CommandExecutionStartedMessage);
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_list_unfinished_large_files";
                // B2 lists unfinished large files per bucket id, so the name is resolved first.
                var bucketId = (await GetBucketByName(bucketName, cancellationToken)).BucketId;
                var requestJsonContent = JSON("bucketId", bucketId);
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                string jsonRes = null;

                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                var res = ConverterHelper.FromJson<BackBlazeUnfinishedlargeFilesResult>(jsonRes);

                // Each unfinished file is logged with its id, which GetUploadedFileParts or
                // CancelLargeFile can use.
                LogUnfinishedFiles(res);

                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeStartLargeFileUploadResult> CancelLargeFile(string fileId, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("CancelLargeFile " + CommandExecutionStartedMessage);
                // Cancels an unfinished large file by id and drops the parts already uploaded for
                // it.
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_cancel_large_file";
                var requestJsonContent = JSON("fileId", fileId);
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);

                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                string jsonRes = null;

                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                // The cancel reply is parsed with the start-upload model, whose fields overlap
                // with it.
                var res = ConverterHelper.FromJson<BackBlazeStartLargeFileUploadResult>(jsonRes);

                logger.LogInfo("Uploading of large file with name: " + res.FileName + " was cancelled");
                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeListParts> GetUploadedFileParts(string fileId, int maxPartCount, int startPartNumber, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("GetUploadedFileParts " + CommandExecutionStartedMessage);
                // Lists the parts already stored for an unfinished large file, which lets an
                // upload resume.
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_list_parts";

                // startPartNumber and maxPartCount are ints, so the JSON helper writes them as
                // JSON numbers.
                var requestJsonContent = JSON(
                    "fileId", fileId,
                    "startPartNumber", startPartNumber,
                    "maxPartCount", maxPartCount);

                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                string jsonRes = null;

                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                var res = ConverterHelper.FromJson<BackBlazeListParts>(jsonRes);
                // Reads res.Parts directly, so it expects the reply to contain a parts array.
                logger.LogInfo($"Already uploaded file parts: {StringHelper.IEnumerableToString(res.Parts.Select(s => s.PartNumber), ", ")}");

                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeGetListFilesResponse> GetListOfFilesInBucket(string bucketName, string prefix, string startFromKey, int numberOfFiles, CancellationToken cancellationToken)
        {
            // Logged before the try, so this line is outside the error handling.
            logger.LogInfo("GetListOfFilesInBucket " + CommandExecutionStartedMessage);
            try
            {
                // The cancellation token only reaches this lookup. The listing request that
                // follows runs with the default token.
                var bucketId = (await GetBucketByName(bucketName, cancellationToken)).BucketId;
                // The helper handles WebException and non-success statuses itself. Whatever
                // escapes from it then passes through HandleException here as well, and is logged
                // again.
                return await GetListOfFileInBucketImpl(bucketId, prefix, startFromKey, numberOfFiles);
            }
            catch (Exception ex)
            {
                var exception = HandleException(ex);
                throw exception;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeDownloadFileResponse> DownloadFileByName(string filePath, long rangeBytesStart, long rangeBytesEnd, CancellationToken cancellationToken)
        {
            try
            {
                // The only operation that calls Initialize itself. It uses the DownloadUrl from
                // the result, a different host from ApiUrl.
                var auth = await Initialize();
                var fileName = FileHelper.GetFileName(filePath);
                // Downloads by name under /file/{bucket}/{name}. Only the file name is
                // URL-encoded; the bucket name goes in as given.
                var path = auth.DownloadUrl + $"/file/{bucketname}/" + WebHelper.EncodeUrlPart(fileName);

                // HTTP byte ranges include both ends. Example: start 0 and end 1023 give
                // "bytes=0-1023", the first 1024 bytes.
                var rangeBytes = $"bytes={rangeBytesStart}-{rangeBytesEnd}";
                // Reads the field, which the Initialize call above has just set to the same model
                // as auth.
                var requestHeaders = Headers(
                    "Authorization", authorizationModel.AuthorizationToken,
                    "Range", rangeBytes);

                // The response body is written to a stream that is returned inside the result
                // without being disposed here.
                var downloadStream = await requestGenerator.CreateRequestAndWriteResponseToStream(path, HttpMethod.Get, requestHeaders, currentTimeout, cancellationToken, "b2/x-auto");

                return new BackBlazeDownloadFileResponse
                {
                    ResponseStream = downloadStream,
                    FileName = fileName,
                    RangeBytesStart = rangeBytesStart,
                    RangeBytesEnd = rangeBytesEnd
                };
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <inheritdoc />
        public async Task<BackBlazeFile> DeleteFileFromBucket(string fileId, string fileName, CancellationToken cancellationToken)
        {
            try
            {
                logger.LogInfo("DeleteFileFromBucket " + CommandExecutionStartedMessage);
                // Deletes one version of a file. b2_delete_file_version needs both the id and the
                // name, and they must describe the same version.
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_delete_file_version";

                var requestJsonContent = JSON(
                    "fileId", fileId,
                    "fileName", fileName);

                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                string jsonRes = null;

                using (var stream = new MemoryStream(requestContent))
                {
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, cancellationToken);
                }

                var res = ConverterHelper.FromJson<BackBlazeFile>(jsonRes);
                logger.LogInfo($"Deleted file name: {res.FileName}, fileId: {res.FileId}");

                return res;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <summary>
        /// Logs the innermost exception first, then every level of the chain, then a stack trace
        /// for HTTP request failures. It only logs and changes nothing.
        /// </summary>
        private void LogExtendedErrorInfo(Exception e)
        {
            var goInner = true;
            Exception current = e;
            var innermostEx = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            logger.LogError($"InnerMostException:: HResult: {innermostEx.HResult}, Message: {innermostEx.Message}, Type: {innermostEx.GetType()}");

            logger.LogError($"Current exception type: {e.GetType().Name}");
            // Walks down InnerException and logs each level that still has an inner exception. The
            // loop ends at the first level without one.
            do
            {
                if (current.InnerException != null)
                {
                    logger.LogError($" Inner exception type: {e.GetType().Name}. Error message: {current.Message}");
                    current = current.InnerException;
                }
                else
                {
                    goInner = false;
                }
            } while (goInner);

            // The stack trace is logged only when the top-level exception is an
            // HttpRequestException.
            if (e is HttpRequestException ex)
            {
                logger.LogError("StackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Turns a WebException into the exception the caller should throw. The cancel and timeout
        /// cases throw here directly and do not return.
        /// </summary>
        private Exception HandleWebException(WebException exception)
        {
            LogExtendedErrorInfo(exception);

            string json = null;

            Exception result;

            // The response is disposed after its body has been read, whichever branch runs.
            using (var webResponse = (HttpWebResponse)exception.Response)
            {
                if (webResponse != null)
                {
                    // The numeric HTTP status is kept for the empty-body case in
                    // CreateCorrectBackBlazeException.
                    var errorCode = (int)webResponse.StatusCode;

                    // Reads the whole error body, which B2 sends as JSON with code, status and
                    // message.
                    using (var r = new StreamReader(webResponse.GetResponseStream()))
                    {
                        json = r.ReadToEnd();
                    }

                    logger.LogError($"Error code: {errorCode}. Message json: {json}");

                    // A response exists, so the status and body decide which BackBlaze exception
                    // is returned.
                    result = CreateCorrectBackBlazeException(json, errorCode);
                }
                else
                {
                    // No response at all, so the failure happened at transport level and only the
                    // status and the native code are left to go on.
                    var nativeErrorCode = ErrorsHelper.GetNativeErrorCode(exception);

                    // A cancelled request becomes TaskCanceledException, so callers can treat it
                    // as cancellation and not as a server error.
                    if (exception.Status == WebExceptionStatus.RequestCanceled)
                    {
                        throw new TaskCanceledException($"Message: {exception.Message}. NativeErrorCode: {nativeErrorCode}");
                    }

                    // A timeout without a response is reported as a server connection error.
                    if (exception.Status == WebExceptionStatus.Timeout)
                    {
                        throw new BackBlazeServerConnectionErrorException(
                            $"Message: {exception.Message}.");
                    }

                    // Any other transport status is returned unchanged to be rethrown.
                    result = exception;
                }
            }

            return result;
        }

        /// <summary>
        /// Sorts the remaining exceptions. Connection loss and the listed native codes are thrown
        /// here as specific types; anything else is logged and returned for the caller to throw.
        /// </summary>
        private Exception HandleException(Exception exception)
        {
            LogExtendedErrorInfo(exception);

            var innermostEx = ErrorsHelper.GetInnerMostExceptionOrSelf(exception);
            var nativeErrorCode = ErrorsHelper.GetNativeErrorCode(exception);

            // Whatever ErrorsHelper recognises as a lost connection becomes
            // BackBlazeServerConnectionErrorException, carrying the innermost message.
            if (ErrorsHelper.DetectConnectionLostException(exception))
            {
                throw new BackBlazeServerConnectionErrorException($"Message: {innermostEx.Message}");
            }

            // An HttpRequestException at the top or at the bottom of the chain, whose innermost
            // exception has HResult 56, is also treated as a lost connection.
            if (exception is HttpRequestException || innermostEx is HttpRequestException)
            {
                if (innermostEx.HResult == 56)
                {
                    throw new BackBlazeServerConnectionErrorException($"Message: {innermostEx.Message}");
                }
            }

            // These native error codes map to BackBlazeNotEnoughMemory. Any other code falls
            // through to the logging below.
            switch (nativeErrorCode)
            {
                case 8:
                case 1450:
                case 1451:
                case 1452:
                    throw new BackBlazeNotEnoughMemory(innermostEx.Message);
            }

            // Zero means no native code was found, so it is only logged when it is set.
            if (nativeErrorCode != 0)
            {
                logger.LogDebug($"native error code: {nativeErrorCode}");
            }

            logger.LogError($"Response is empty. Error message: {exception.Message}. NativeErrorCode: {nativeErrorCode}");

            // Returned, not thrown, so that each catch block does the throwing.
            return exception;
        }

        /// <summary>
        /// Fetches one page of file names. Paging is left to the caller through NextFileName.
        /// </summary>
        private async Task<BackBlazeGetListFilesResponse> GetListOfFileInBucketImpl(string bucketId, string prefix, string startFromKey, int maxNumberOfFilesInResponse)
        {
            try
            {
                // A fresh result is filled from the parsed reply, so the caller always gets a
                // Files list, even when it is empty.
                var filesList = new BackBlazeGetListFilesResponse
                {
                    Files = new List<BackBlazeFile>(),
                    NextFileName = string.Empty
                };

                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_list_file_names";

                // A null startFileName or prefix becomes JSON null. maxFileCount is an int and
                // stays a number.
                var requestJsonContent = JSON(
                    "bucketId", bucketId,
                    "startFileName", startFromKey,
                    "prefix", prefix,
                    "maxFileCount", maxNumberOfFilesInResponse);

                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                string jsonRes = null;

                using (var stream = new MemoryStream(requestContent))
                {
                    // No cancellation token reaches this helper, so the request runs with the
                    // default token.
                    jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, default);
                }

                var result = ConverterHelper.FromJson<BackBlazeGetListFilesResponse>(jsonRes);
                // AddRange throws ArgumentNullException if the reply had no files array.
                filesList.Files.AddRange(result.Files);
                // NextFileName is the name to pass as startFromKey to get the next page.
                filesList.NextFileName = result.NextFileName;
                return filesList;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception)
            {
                // Other exceptions are rethrown as they are. GetListOfFilesInBucket, its only
                // caller, handles them.
                throw;
            }
        }

        /// <summary>
        /// Gets the URL and upload token for single-file uploads to one bucket. Only UploadFile
        /// uses it.
        /// </summary>
        private async Task<BackBlazeUploadUrlModel> GetUploadUrl(string bucketId)
        {
            try
            {
                var path = authorizationModel.ApiUrl + "/b2api/" + apiVersion + "/b2_get_upload_url";
                var requestJsonContent = JSON("bucketId", bucketId);
                var requestHeaders = Headers("Authorization", authorizationModel.AuthorizationToken);
                var requestContent = Encoding.UTF8.GetBytes(requestJsonContent.ToString());
                string jsonResult = null;

                using (var stream = new MemoryStream(requestContent))
                {
                    // Runs with the default token because no token is passed in.
                    jsonResult = await requestGenerator.CreateRequestAndGetResponseAsString(path, stream, HttpMethod.Post, requestHeaders, currentTimeout, default);
                }

                // The reply holds its own authorization token, which is valid only for uploads to
                // this URL.
                return ConverterHelper.FromJson<BackBlazeUploadUrlModel>(jsonResult);
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                logger.LogError(exception.Message);
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <summary>
        /// Calls b2_authorize_account with Basic authentication and returns the model that all
        /// later paths and tokens come from.
        /// </summary>
        private async Task<BackBlazeAuthorizationModel> AuthorizeAccount()
        {
            try
            {
                // Authorization goes to the configured address, or to the public one when none is
                // set. All later calls use the ApiUrl and DownloadUrl that its response returns.
                var configuredUrl = Configuration?[AuthorizeUrlConfigurationKey];
                var authorizeUrl = string.IsNullOrWhiteSpace(configuredUrl) ? "https://api.backblazeb2.com" : configuredUrl.TrimEnd('/');
                var path = authorizeUrl + "/b2api/" + apiVersion + "/b2_authorize_account";
                // Basic credentials are "accountId:applicationKey", UTF-8 encoded and then Base64
                // encoded.
                var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{accountId}:{applicationKey}"));
                var requestHeaders = Headers("Authorization", "Basic " + basic);
                // A GET with no body, the only request here that sends no body stream.
                var jsonRes = await requestGenerator.CreateRequestAndGetResponseAsString(path, null, HttpMethod.Get, requestHeaders, currentTimeout, default);
                var authInfo = ConverterHelper.FromJson<BackBlazeAuthorizationModel>(jsonRes);
                // The key is stored with the token so Initialize can tell when an instance comes
                // with different credentials for the same account.
                authInfo.ApplicationKey = this.applicationKey;
                // Local creation time, which Initialize compares against its 12-hour limit.
                authInfo.TokenCreationTime = DateTime.Now;
                return authInfo;
            }
            catch (WebException exception)
            {
                var ex = HandleWebException(exception);
                throw ex;
            }
            catch (BackBlazeResponseWithNotSuccessStatusCodeException exception)
            {
                logger.LogError("Error with type: " + exception.GetType().Name + " occured");
                throw AnalizeErrorMessageAndThrowBackBlazeHttpException(exception.Message);
            }
            catch (Exception exception)
            {
                var ex = HandleException(exception);
                throw ex;
            }
        }

        /// <summary>
        /// Turns alternating name, value arguments into header pairs. Example: ("Authorization",
        /// token, "X-Bz-Part-Number", 3) gives two pairs. With an odd number of arguments it
        /// returns an empty list and no error.
        /// </summary>
        private List<KeyValuePair<string, object>> Headers(params object[] objects)
        {
            var list = new List<KeyValuePair<string, object>>();

            if (objects.Length % 2 == 0)
            {
                for (int i = 0; i < objects.Length; i += 2)
                {
                    // Names are turned into strings, while values stay objects, so part numbers
                    // are passed on as ints.
                    list.Add(new KeyValuePair<string, object>(objects[i].ToString(), objects[i + 1]));
                }
            }

            return list;
        }

        /// <summary>
        /// Builds a flat JSON object from alternating name, value arguments. With an odd number of
        /// arguments the object is empty. A repeated name makes JObject.Add throw.
        /// </summary>
        private JObject JSON(params object[] objects)
        {
            var obj = new JObject();

            if (objects.Length % 2 == 0)
            {
                for (int i = 0; i < objects.Length; i += 2)
                {
                    // Only int values stay JSON numbers. Example: ("maxFileCount", 100, "prefix",
                    // null) gives {"maxFileCount":100,"prefix":null}, while a long would be
                    // written as a string.
                    if (objects[i + 1] is int i2)
                    {
                        obj.Add(objects[i].ToString(), i2);
                    }
                    else
                    {
                        // Every non-int value is written as its string form, and null becomes JSON
                        // null.
                        obj.Add(objects[i].ToString(), objects[i + 1]?.ToString());
                    }
                }
            }

            return obj;
        }

        /// <summary>
        /// Picks an exception for an HTTP error response, using the status only when the body is
        /// empty.
        /// </summary>
        private BackBlazeHttpException CreateCorrectBackBlazeException(string errorJson, int httpErrorCode)
        {
            if (string.IsNullOrEmpty(errorJson))
            {
                // An empty 502 response gets its own BadGateway type. Other empty responses carry
                // only their status code.
                if (httpErrorCode == 502)
                {
                    return new BackBlazeBadGatewayException();
                }

                return BackBlazeHttpException.Empty(httpErrorCode);
            }

            return AnalizeErrorMessageAndThrowBackBlazeHttpException(errorJson);
        }

        /// <summary>
        /// Despite its name it returns the exception and does not throw it. It expects the body to
        /// contain "code", "status" and "message".
        /// </summary>
        private BackBlazeHttpException AnalizeErrorMessageAndThrowBackBlazeHttpException(string errorJson)
        {
            JObject resObject = JObject.Parse(errorJson);
            var code = resObject["code"].Value<string>();
            var statusCode = resObject["status"].Value<int>();
            var message = resObject["message"].Value<string>();

            logger.LogDebug($"Error code: {code}. Status code: {statusCode}. Error message: {message}");

            // The B2 error code string decides the type. Several codes share one type, and the
            // HTTP status and message are passed along.
            if (code == "unauthorized")
            {
                return new BackBlazeUnauthorizedException(message, code, statusCode);
            }
            else if (code == "missing_phone_number")
            {
                return new BackBlazeMissingPhoneNumberException(message, code, statusCode);
            }
            else if (code == "bad_auth_token")
            {
                return new BackBlazeBadAuthTokenException(message, code, statusCode);
            }
            else if (code == "request_timeout")
            {
                return new BackBlazeRequestTimeoutException(message, code, statusCode);
            }
            else if (code == "service_unavailable" || code == "internal_error")
            {
                // Internal errors and unavailability share one type, so callers handle both the
                // same way.
                return new BackBlazeServiceUnavailableException(message, code, statusCode);
            }
            else if (code == "cap_exceeded" || code == "download_cap_exceeded" ||
                     code == "storage_cap_exceeded")
            {
                return new BackBlazeCapExceedException(message, code, statusCode);
            }
            else if (code == "too_many_requests")
            {
                return new BackBlazeTooManyRequestsException(message, code, statusCode);
            }
            else if (code == "not_found" || (statusCode == 404 && code == "NotFound"))
            {
                // Matches B2's "not_found", and also "NotFound" when the status is 404.
                return new BackBlazeNotFoundException(message, code, statusCode);
            }
            else if (code == "bad_json")
            {
                return new BackBlazeBadJsonException(message, code, statusCode);
            }
            else if (code == "invalid_application_key")
            {
                return new BackBlazeUnauthorizedException(message, code, statusCode);
            }
            else if (code == "bad_request")
            {
                // "bad_request" maps to unauthorized only when the message says the account does
                // not exist. Any other bad_request goes on to the generic result at the end.
                Regex f = new Regex(@"^Account .+ does not exist$");
                if (f.IsMatch(message))
                {
                    return new BackBlazeUnauthorizedException(message, code, statusCode);
                }
            }
            else if (code == "unknown_code")
            {
                return new BackBlazeUnknownCodeException(message, code, statusCode);
            }

            // Codes not listed, and bad_request with any other message, become a generic exception
            // with code 0; the status from the reply is not carried into it.
            return BackBlazeHttpException.Empty(0);
        }

        private void LogUnfinishedFiles(BackBlazeUnfinishedlargeFilesResult unfinishedFiles)
        {
            // A null result and an empty list both end in the "none found" log line.
            if (unfinishedFiles != null && unfinishedFiles.Files.Any())
            {
                logger.LogInfo("Unfinished large file uploads: ");
                foreach (var file in unfinishedFiles.Files)
                {
                    logger.LogInfo("File name: " + file.FileName + ", FileId: " + file.FileId + ", Bucket id: " + file.BucketId);
                }
            }
            else
            {
                logger.LogInfo("No any unfinished large file uploads found");
            }
        }

        /// <summary>
        /// Authorizes and stores the result in the shared cache under this account id. Adding and
        /// updating both store the fresh model, and that stored model is returned.
        /// </summary>
        private async Task<BackBlazeAuthorizationModel> AuthorizeAccountAndAddOrUpdateAuthorizeAccountCredentials()
        {
            var authorizationModel = await AuthorizeAccount();
            var credentials = authorizationModel;
            return authorizeAccountCredentials.AddOrUpdate(
                                   accountId, credentials,
                                    (oldKey, oldCredentials) => credentials);
        }
    }
}
