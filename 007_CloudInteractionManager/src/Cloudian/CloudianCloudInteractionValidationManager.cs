/*
 * Checks whether Cloudian access settings can be used for transfers and turns S3 errors into
 * Cloudian exception types. ValidateCredentialsAsync builds a client through
 * CloudianClientStrategy, lists buckets, tries a multipart upload, then reads the bucket location
 * and lifecycle rules, and its catch blocks turn failures into a result code instead of letting
 * them escape. When the upload is refused, it rebuilds the client for the bucket's own region and
 * tries again, so the result can carry a recommended region. The overridden initializers create
 * the region endpoint manager and the client manager, which are then shared through the base class
 * properties.
 */
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.AWS;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.Cloudian.Exceptions;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.Cloudian;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CloudInteractionManager.Cloudian
{
    /// <summary>
    /// Supplies the Cloudian exception types and the Cloudian client strategy to the shared S3
    /// validation logic.
    /// </summary>
    public class CloudianCloudInteractionValidationManager : S3CloudInteractionValidationManager
    {
        #region Constructors

        public CloudianCloudInteractionValidationManager(ILog logger, IConfiguration configuration) : base(logger, configuration) { }

        #endregion

        #region Instance fields
        /// <summary>
        /// Assigned by InitializeS3Client, not by the constructor.
        /// </summary>
        protected override IS3ClientManager S3ClientManager { get; set; }
        protected override IRegionEndpointManager RegionEndpointManager { get; set; }

        #endregion

        /// <summary>
        /// Region lookups during validation use the AWS region endpoint list built from
        /// configuration.
        /// </summary>
        protected override void InitializeRegionEndpointManager()
        {
            this.RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Passes the current RegionEndpointManager, so InitializeRegionEndpointManager must have
        /// run first or the client manager receives null.
        /// </summary>
        protected override void InitializeS3Client()
        {
            this.S3ClientManager = new S3ClientManager(RegionEndpointManager, logger);
        }

        /// <summary>
        /// Throws the exception itself instead of returning it, so a caller's throw
        /// ThrowBucketNotFoundException(...) raises the Cloudian type from inside this method.
        /// </summary>
        protected override Exception ThrowBucketNotFoundException(string errorMessage)
        {
            throw new CloudianBucketNotFoundException(errorMessage);
        }

        protected override Exception ThrowBucketKeyNotFoundException(string errorMessage)
        {
            throw new CloudianBucketKeyNotFoundException(errorMessage);
        }

        /// <summary>
        /// Logs every S3 error, then throws a typed exception for four codes, with
        /// PermanentRedirect treated like a missing bucket; any other code returns normally and
        /// leaves the decision to the caller.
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

            if (s3Exception.ErrorCode == "PermanentRedirect")
            {
                throw ThrowBucketNotFoundException(s3Exception.Message);
            }
        }

        /// <summary>
        /// Catches all failures and returns a result code in every case, so callers branch on the
        /// code rather than on exceptions.
        /// </summary>
        public override async Task<S3CredentialsModelValidationResult> ValidateCredentialsAsync(string accessKey, string secretKey, string region, string bucket, string serviceURL, string signatureVersion = null)
        {
            IAmazonS3 s3Client = null;
            // One strategy serves every client rebuilt below, each time from the same auth model
            // with its possibly updated LoginRegion.
            IS3ClientStrategy clientCreator = new CloudianClientStrategy(RegionEndpointManager);
            S3Region bucketLocation = null;

            try
            {
                // An empty access key, secret key or bucket throws ArgumentNullException here,
                // which is logged and handled by the generic catch at the end.
                CheckCredentilasForEmptiness(accessKey, secretKey, bucket, region);

                if (string.IsNullOrEmpty(serviceURL))
                {
                    return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ServiceURLNotSpecified,
                                                               string.Empty, string.Empty);
                }

                CloudianAuthModel authModel = new CloudianAuthModel
                {
                    AccessKey = accessKey,
                    Bucket = bucket,
                    LoginRegion = region,
                    SecretKey = secretKey,
                    ServiceUrl = serviceURL
                };

                s3Client = clientCreator.CreateS3Client(authModel);

                ListBucketsResponse listBucketResponse = await s3Client.ListBucketsAsync();

                // The bucket must appear in the listing under exactly the same name, compared
                // case-sensitively, so "Backups" does not match "backups".
                bool bucketAccessible = listBucketResponse.Buckets.SingleOrDefault(b => b.BucketName == bucket) != null;

                if (!bucketAccessible)
                {
                    return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
                                                               string.Empty, string.Empty);
                }

                // A refused multipart upload does not end validation; the branch below looks for
                // the cause and a better region.
                bool multipartUploadGranted = await TryMultipartUpload(s3Client, bucket);

                if (!multipartUploadGranted)
                {
                    try
                    {
                        // A second listing separates a dropped connection (NoInternetConnection)
                        // from a permission or region problem; any other exception here is
                        // swallowed and the region check continues.
                        await s3Client.ListBucketsAsync();
                    }
                    catch (Exception e)
                    {
                        if (ErrorsHelper.DetectConnectionLostException(e))
                        {
                            return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                                                            string.Empty, string.Empty);
                        }
                    }

                    s3Client?.Dispose();
                    s3Client = clientCreator.CreateS3Client(authModel);

                    // GetBucketLocation reports success through its return value and the location
                    // through the out parameter; a failure ends validation here.
                    if (!GetBucketLocation(s3Client, authModel.Bucket, out bucketLocation))
                    {
                        return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                                                                   string.Empty, string.Empty);
                    }

                    // Finds the known region endpoint whose system name equals the bucket's
                    // reported location; null if none matches.
                    Amazon.RegionEndpoint bucketLocationRegion = RegionEndpointManager.RegionEndpoints.FirstOrDefault(er => er.SystemName == bucketLocation);
                    string recommendRegionSystemname = string.Empty;
                    string recommendedRegionDisplayName = string.Empty;

                    // A US location, or one with no known endpoint, falls back to the default
                    // region; for example, a bucket reporting eu-west-1 gets a client for
                    // eu-west-1.
                    if (bucketLocationRegion == null || bucketLocation.Equals(S3Region.US))
                    {
                        Amazon.RegionEndpoint regionEndpoint = RegionEndpointManager.GetDefaultRegion();
                        authModel.LoginRegion = regionEndpoint.SystemName;
                        recommendRegionSystemname = regionEndpoint.SystemName;
                        recommendedRegionDisplayName = regionEndpoint.DisplayName;
                    }
                    else
                    {
                        authModel.LoginRegion = bucketLocationRegion.SystemName;
                        recommendRegionSystemname = bucketLocationRegion.SystemName;
                        recommendedRegionDisplayName = bucketLocationRegion.DisplayName;
                    }

                    // The previous client is disposed before being replaced, so only the client
                    // for the chosen region stays open.
                    s3Client?.Dispose();
                    s3Client = clientCreator.CreateS3Client(authModel);

                    bool multipartUploadAfterRegionCheckGranted = await TryMultipartUpload(s3Client, bucket);

                    // Both outcomes report ValidationFailed, but only a successful retry fills in
                    // the recommended region names, showing that switching to that region would
                    // work.
                    if (multipartUploadAfterRegionCheckGranted)
                    {
                        return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                                                                               recommendRegionSystemname, recommendedRegionDisplayName);

                    }
                    else
                    {
                        return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                                                           string.Empty, string.Empty);
                    }
                }

                // The granted path still needs a readable bucket location before the lifecycle
                // rules are checked.
                if (!GetBucketLocation(s3Client, authModel.Bucket, out bucketLocation))
                {
                    return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                                                               string.Empty, string.Empty);
                }

                GetLifecycleConfigurationResponse lifeCyclePolicyResponse = await s3Client.GetLifecycleConfigurationAsync(bucket);

                // Any lifecycle rule on the bucket rejects it with BucketContainsRules, even
                // though access itself works.
                if (lifeCyclePolicyResponse.Configuration.Rules.Any())
                {
                    return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketContainsRules,
                                                           string.Empty, string.Empty);
                }

                return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.Ok,
                                                           string.Empty, string.Empty);
            }
            catch (AmazonS3Exception e) when ((e.ErrorCode == "InvalidAccessKeyId") ||
                                              (e.ErrorCode == "SignatureDoesNotMatch") ||
                                              (e.ErrorCode == "Forbidden"))
            {
                // Wrong key id, wrong secret (signature mismatch) and denied access are all
                // reported as InvalidCredentials.
                LogValidationException(e);

                return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
                                                           string.Empty, string.Empty);
            }
            catch (AmazonS3Exception e) when (e.ErrorCode == "BadGateway")
            {
                LogValidationException(e);

                // A bad gateway usually means the service URL points somewhere that cannot answer,
                // so it shares the code used for lost connectivity.
                return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternerConnectionOrIncorrectServiceURL,
                                                                    string.Empty, string.Empty);
            }
            catch (HttpRequestException e)
            {
                // Transport failures from the HTTP stack are reported the same way as a bad
                // gateway.
                LogValidationException(e);

                return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternerConnectionOrIncorrectServiceURL,
                                                           string.Empty, string.Empty);
            }
            catch (Exception e)
            {
                LogValidationException(e);

                // Lost connections that arrive as other exception types are still reported as
                // connectivity problems; everything else becomes ValidationFailed.
                if (ErrorsHelper.DetectConnectionLostException(e))
                {
                    return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternerConnectionOrIncorrectServiceURL,
                                                           string.Empty, string.Empty);
                }

                return new CloudianCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                                                           string.Empty, string.Empty);
            }
            finally
            {
                // Disposes the current client; clients replaced earlier were already disposed
                // before each rebuild, so every client created here is released.
                s3Client?.Dispose();
            }
        }

        /// <summary>
        /// Only the key pair and bucket are checked; loginRegion is accepted but not examined, so
        /// an empty region passes.
        /// </summary>
        public override void CheckCredentilasForEmptiness(string accessKey, string secretKey, string bucket, string loginRegion)
        {
            if (string.IsNullOrEmpty(accessKey))
            {
                throw new ArgumentNullException("Access key is not supplied");
            }

            if (string.IsNullOrEmpty(secretKey))
            {
                throw new ArgumentNullException("Secret key is not supplied");
            }

            if (string.IsNullOrEmpty(bucket))
            {
                throw new ArgumentNullException("Bucket name is not supplied");
            }
        }
    }
}
