/*
 * Validates S3-compatible storage credentials and maps storage errors to this program's exception
 * types and validation result codes. The class plugs S3-compatible region endpoints and a client
 * manager into the shared S3 validation base; the client manager is built from
 * RegionEndpointManager, so that property must be set first. ValidateCredentialsAsync checks its
 * inputs, builds a client, lists buckets and tests a multipart upload. If the upload fails, it
 * reads the bucket's location, retries with a recommended region and reports that region back.
 * Each client is disposed before it is replaced, and the last one is disposed in the finally
 * block.
 */
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Exceptions;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IS3ClientStrategy = CloudInteractionManager.S3Compatible.Interfaces.IS3ClientStrategy;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleCloudInteractionValidationManager : S3CloudInteractionValidationManager
    {
        public S3CompatibleCloudInteractionValidationManager(ILog logger, IConfiguration configuration) : base(logger, configuration)
        {
        }

        protected override IS3ClientManager S3ClientManager { get; set; }

        protected override IRegionEndpointManager RegionEndpointManager { get; set; }


        /// <summary>
        /// InitializeS3Client reads RegionEndpointManager, so this hook has to have run first or
        /// the client manager is given null.
        /// </summary>
        protected override void InitializeRegionEndpointManager()
        {
            RegionEndpointManager = new S3CompatibleRegionEndpointManager(configuration, logger);
        }

        protected override void InitializeS3Client()
        {
            S3ClientManager = new S3ClientManager(RegionEndpointManager, logger);
        }

        /// <summary>
        /// Throws instead of returning. The Exception return type lets callers write throw
        /// ThrowBucketNotFoundException(...), but the S3BucketNotFoundException created here is
        /// what actually propagates.
        /// </summary>
        protected override Exception ThrowBucketNotFoundException(string errorMessage)
        {
            throw new S3BucketNotFoundException(errorMessage);
        }

        /// <summary>
        /// Same pattern as above for a missing key: it throws S3BucketKeyNotFoundException itself
        /// rather than returning it.
        /// </summary>
        protected override Exception ThrowBucketKeyNotFoundException(string errorMessage)
        {
            throw new S3BucketKeyNotFoundException(errorMessage);
        }

        /// <summary>
        /// Logs first, then translates known error codes. NoSuchBucket and PermanentRedirect both
        /// become S3BucketNotFoundException, BadGateway becomes BadGatewayException and
        /// InvalidAccessKeyId becomes InvalidCredentialsException. Any other code returns without
        /// throwing.
        /// </summary>
        protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
        {
            LogValidationException(s3Exception);

            if (s3Exception.ErrorCode == "NoSuchBucket")
            {
                throw ThrowBucketNotFoundException(s3Exception.Message);
            }

            if (s3Exception.ErrorCode == "BadGateway")
            {
                throw new BadGatewayException(s3Exception.Message);
            }


            if (s3Exception.ErrorCode == "InvalidAccessKeyId")
            {
                throw new InvalidCredentialsException(s3Exception.Message);
            }

            // S3 returns PermanentRedirect when the bucket must be addressed through another
            // endpoint; here that is reported the same way as a missing bucket.
            if (s3Exception.ErrorCode == "PermanentRedirect")
            {
                throw ThrowBucketNotFoundException(s3Exception.Message);
            }
        }

        /// <summary>
        /// Returns a result code for nearly every outcome; of the exceptions, only
        /// CredentialsValidationException reaches the caller. The order is: input checks, client
        /// creation, bucket listing, multipart test upload, then bucket location. The
        /// region-recovery branch runs only when the first multipart test fails.
        /// </summary>
        public override async Task<S3CredentialsModelValidationResult> ValidateCredentialsAsync(
            string accessKey,
            string secretKey,
            string region,
            string bucket,
            string serviceURL,
            string signatureVersion = null)
        {
            bool getBucketResult = false;
            IAmazonS3 s3Client = null;
            IS3ClientStrategy clientCreator = new S3CompatibleClientStrategy(RegionEndpointManager);
            S3Region bucketLocation = null;
            try
            {
                CheckCredentilasForEmptiness(accessKey, secretKey, bucket, region);

                // A service URL is required; a null or empty one ends validation with
                // ServiceURLNotSpecified before any client exists.
                if(string.IsNullOrEmpty(serviceURL))
                {
                    return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ServiceURLNotSpecified);
                }

                // Null or empty defaults to "4". Any value outside S3CompatableSignatureVersions,
                // for example "3", is logged and reported as IncorrectSignatureVersion.
                string signVersion = string.IsNullOrEmpty(signatureVersion) ? "4" : signatureVersion;
                if (!S3CompatibleConstants.S3CompatableSignatureVersions.Contains(signVersion))
                {
                    logger.LogError("Incorrect signature version. Available versions: " + Common.Helpers.StringHelper.IEnumerableToString(S3CompatibleConstants.S3CompatableSignatureVersions));
                    return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.IncorrectSignatureVersion);
                }

                S3CompatibleAuthModel authModel = new S3CompatibleAuthModel
                {
                    AccessKey = accessKey,
                    Bucket = bucket,
                    LoginRegion = region,
                    SecretKey = secretKey,
                    ServiceUrl = serviceURL,
                    SignatureVersion = signVersion
                };
                
                // The client is built from authModel, so a later change to LoginRegion only takes
                // effect once a new client is created, as the recovery branch does.
                s3Client = clientCreator.CreateS3Client(authModel);

                var listBucketsResponse = await s3Client.ListBucketsAsync();

                if (listBucketsResponse != null)
                {
                    logger.LogInfo("Buckets list: " + Common.Helpers.StringHelper.
                       IEnumerableToString(listBucketsResponse.Buckets.Select(s => s.BucketName)));
                }

                // The configured bucket must appear by exact, case-sensitive name among the listed
                // buckets; otherwise BucketDoesNotExist is returned without trying an upload.
                if (listBucketsResponse.Buckets.SingleOrDefault(b => b.BucketName == bucket) == null)
                {
                    return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist);
                }

                // A failed multipart test starts the recovery path; a passing one skips ahead to
                // the bucket-location check.
                if (!(await TryMultipartUpload(s3Client, bucket)))
                {

                    logger.LogError($"{nameof(ValidateCredentialsAsync)}::Initial multiple upload failed!");
                    try
                    {
                        // A second listing separates a lost connection from other failures. If it
                        // throws for any other reason, the exception is ignored and recovery
                        // continues.
                        await s3Client.ListBucketsAsync();
                    }
                    catch (Exception ex)
                    {
                        if (ex.DetectConnectionLostException())
                        {
                            return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                        }
                    }

                    // A fresh client is built from the unchanged authModel before the bucket
                    // location is requested.
                    s3Client.Dispose();
                    s3Client = clientCreator.CreateS3Client(authModel);


                    getBucketResult = GetBucketLocation(s3Client, authModel.Bucket, out bucketLocation);
                    logger.LogInfo($"GetBucketLocationResult: {getBucketResult}");
                    if (!getBucketResult)
                    {
                        return new S3CompatibleCredentialsModelValidationResult(
                            CloudReplicatorValidationAndErrorCodes.InvalidCredentials);
                    }

                    // Finds the endpoint whose SystemName equals the bucket's reported location.
                    var recommendedRegion = RegionEndpointManager.RegionEndpoints.FirstOrDefault(er => er.SystemName == bucketLocation);

                    string recommendRegionSystemname = string.Empty;
                    string recommendedRegionDisplayName = string.Empty;

                    // No matching endpoint, or a location of S3Region.US, falls back to the
                    // default region; otherwise the matched endpoint is used. Either way
                    // LoginRegion is rewritten, so the next client targets that region.
                    if (recommendedRegion == null || bucketLocation.Equals(S3Region.US))
                    {
                        var defaultRegion = RegionEndpointManager.GetDefaultRegion();
                        authModel.LoginRegion = defaultRegion.SystemName;

                        recommendRegionSystemname = defaultRegion.SystemName;
                        recommendedRegionDisplayName = defaultRegion.DisplayName;
                    }
                    else
                    {
                        authModel.LoginRegion = recommendedRegion.SystemName;

                        recommendRegionSystemname = recommendedRegion.SystemName;
                        recommendedRegionDisplayName = recommendedRegion.DisplayName;
                    }
                    s3Client.Dispose();
                    s3Client = clientCreator.CreateS3Client(authModel);

                    // A pass here means the test upload works with the recommended region. The
                    // result is still InvalidCredentials, but it carries that region's system and
                    // display names.
                    if (await TryMultipartUpload(s3Client, bucket))
                    {
                        try
                        {
                            logger.LogInfo($"{nameof(TryMultipartUploadAndThrow)} method started");
                            // Runs the upload again so its error code can be inspected. Only
                            // PoorAccountStanding changes the result; any other AmazonS3Exception
                            // is logged and ignored.
                            await TryMultipartUploadAndThrow(s3Client, bucket);

                        }
                        catch (AmazonS3Exception s3Exception)
                        {
                            logger.LogError($"Exception message: {s3Exception.Message}." +
                                $" Error code: {s3Exception.ErrorCode}." +
                                $"Response body: {s3Exception.ResponseBody}." +
                                $" Error type: {s3Exception.ErrorType}");

                            if (s3Exception.ErrorCode == "PoorAccountStanding")
                            {
                                return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.WasabiPoorAccountStanding);
                            }
                        }
                        catch (Exception ex)
                        {
                            var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(ex);
                            logger.LogError($"Error occured while TryMultipartUploadAndThrow. Message: {innerMostException.Message}. Type: {innerMostException.GetType().Name}");
                            // Non-S3 exceptions are rethrown inside the enclosing try, so the
                            // outer catch blocks below map them to a result code.
                            throw ex;
                        }
                        logger.LogInfo($"In any case.. {CloudReplicatorValidationAndErrorCodes.InvalidCredentials}");
                        return new S3CompatibleCredentialsModelValidationResult(
                            CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
                            recommendRegionSystemname,
                            recommendedRegionDisplayName);
                    }

                    // The upload failed with the recommended region as well, so no region is
                    // suggested.
                    return new S3CompatibleCredentialsModelValidationResult(
                        CloudReplicatorValidationAndErrorCodes.InvalidCredentials);
                }

                // Reached only when the first multipart test passed; the bucket location must
                // still be readable for the result to be Ok.
                getBucketResult = GetBucketLocation(s3Client, authModel.Bucket, out bucketLocation);
                if (!getBucketResult)
                {
                    logger.LogError($"{nameof(GetBucketLocation)} method failed.");
                    return new S3CompatibleCredentialsModelValidationResult(
                        CloudReplicatorValidationAndErrorCodes.InvalidCredentials);
                }

                return new S3CompatibleCredentialsModelValidationResult(
                    CloudReplicatorValidationAndErrorCodes.Ok);
            }
            catch (AmazonS3Exception ex) when (ex.ErrorCode == "InvalidAccessKeyId" || ex.ErrorCode == "SignatureDoesNotMatch")
            {
                // Rejected access keys or signatures become InvalidCredentials rather than an
                // exception.
                LogValidationException(ex);
                return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials);
            }
            catch (AmazonS3Exception ex) when (ex.ErrorCode == "BadGateway")
            {
                LogValidationException(ex);
                // BadGateway is treated as a connectivity problem.
                return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
            }
            catch (HttpRequestException httpRequestEx)
            {
                LogValidationException(httpRequestEx);
                return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
            }
            catch (CredentialsValidationException ex)
            {
                LogValidationException(ex);
                // Rethrown unchanged, so this type reaches the caller.
                throw;
            }
            catch (Exception ex)
            {
                LogValidationException(ex);
                // Any other exception becomes NoInternetConnection when it looks like a lost
                // connection, and ValidationFailed otherwise.
                if (ex.DetectConnectionLostException())
                {
                    return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                }
                return new S3CompatibleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed);
            }
            finally
            {
                // Disposes whichever client is current; it is null when the failure came before
                // any client was created.
                s3Client?.Dispose();
            }
        }
    }
}
