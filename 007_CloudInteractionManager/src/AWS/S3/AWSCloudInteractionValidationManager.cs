/*
 * Checks a set of AWS S3 credentials in several stages and also translates S3 error codes into AWS
 * exception types. It confirms the region, lists buckets, attempts a multipart upload, and then
 * inspects the bucket's location and lifecycle rules. Each outcome becomes an
 * AWSCredentialsModelValidationResult carrying a code and, where it can, a recommended region. The
 * region endpoint manager must be initialized first, because both the S3 client manager and the
 * client strategy are built from it.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.AWS.Exceptions;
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
using Common.Models.AWS;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Exceptions;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CloudInteractionManager.AWS.S3
{
    /// <summary>
    /// Verification manager for AWS cloud.
    /// </summary>
    public class AWSCloudInteractionValidationManager : S3CloudInteractionValidationManager
    {
        public AWSCloudInteractionValidationManager(ILog logger, IConfiguration configuration) : base(logger, configuration)
        {
        }

        #region Override Unimplemented properties

        /// <summary>
        /// Assigned by InitializeS3Client, which reads RegionEndpointManager at that moment.
        /// </summary>
        protected override IS3ClientManager S3ClientManager { get; set; }
        protected override IRegionEndpointManager RegionEndpointManager { get; set; }

        #endregion

        #region Override methods

        /// <summary>
        /// Creates specific AWSRegionEndpointManager
        /// </summary>
        protected override void InitializeRegionEndpointManager()
        {
            // Uses the configuration and logger fields inherited from the base class.
            RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Creates S3 Client Manager to manage S3 connections
        /// </summary>
        protected override void InitializeS3Client()
        {
            // Must run after InitializeRegionEndpointManager, otherwise the client manager
            // receives whatever RegionEndpointManager holds at that time, possibly null.
            S3ClientManager = new CloudInteractionManager.Managers.S3ClientManager(RegionEndpointManager, logger);
        }

        /// <summary>
        /// Only CredentialsValidationException propagates to the caller. Every other failure is
        /// converted into a result code by the catch clauses below. The two strings in each result
        /// carry a recommended region's system and display name, and are empty except on one path.
        /// </summary>
        public override async Task<S3CredentialsModelValidationResult> ValidateCredentialsAsync(
           string accessKey,
           string secretKey,
           string region,
           string bucket,
           string serviceURL,
           string signatureVersion = null)
        {
            IAmazonS3 s3Client = null;
            // Shares this manager's region endpoint manager. Its CreateS3Client always passes
            // DefaultTimeout and "4" to CreateS3ClientImpl.
            IS3ClientStrategy clientCreator = new AWSClientStrategy(RegionEndpointManager);
            S3Region bucketLocation = null;

            try
            {
                CheckCredentilasForEmptiness(accessKey, secretKey, bucket, region);

                // This is a substring match, so the first system name that contains the input
                // wins; for example, "us-east" would match the first listed name containing it.
                // The match itself is used only for the null check, and the raw region string goes
                // into the auth model.
                var region_input = RegionEndpointManager.RegionEndpoints.FirstOrDefault(s => s.SystemName.Contains(region));

                if (region_input == null)
                {
                    return
                        new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.S3InvalidRegion,
                        string.Empty,
                        string.Empty);
                }
                var authmodel = new AWSAuthModel
                {
                    AccessKey = accessKey,
                    Bucket = bucket,
                    LoginRegion = region,
                    SecretKey = secretKey,
                    ServiceUrl = serviceURL
                };

                s3Client = clientCreator.CreateS3Client(authmodel);

                // Listing all buckets is the first call that reaches AWS, so a bad key or
                // signature surfaces here as an AmazonS3Exception and is handled by the first
                // catch clause.
                var s3Buckets = await s3Client.ListBucketsAsync();

                // The bucket name must match exactly, which is case-sensitive.
                var selectedBucket = s3Buckets.Buckets.SingleOrDefault(b => b.BucketName == bucket);
                if (selectedBucket == null)
                {
                    return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist, 
                        string.Empty, 
                        string.Empty);
                }
                // When the upload attempt fails, this branch always returns, either with a
                // connectivity code or with ValidationFailed. Execution only continues past it
                // when the upload succeeds.
                if (!await TryMultipartUpload(s3Client, bucket))
                {
                    try
                    {
                        // Serves only as a connectivity probe. A detected connection loss returns
                        // NoInternetConnection. Any other exception is swallowed and the flow
                        // continues.
                        var response = await s3Client.ListBucketsAsync();
                    }
                    catch (Exception e)
                    {
                        if (e.DetectConnectionLostException())
                        {
                            return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                                string.Empty,
                                string.Empty);
                        }
                    }

                    // The replacement client is built from the same authmodel, whose LoginRegion
                    // is still the requested region at this point.
                    s3Client.Dispose();

                    // recreate client in other region
                    s3Client = clientCreator.CreateS3Client(authmodel);

                    if (!GetBucketLocation(s3Client, authmodel.Bucket, out bucketLocation))
                    {
                        return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                            string.Empty, 
                            string.Empty);
                    }
                    // The bucket's actual location is compared exactly against the known system
                    // names.
                    var regionFindResult = RegionEndpointManager.RegionEndpoints.FirstOrDefault(er => er.SystemName == bucketLocation);

                    string recommendRegionSystemname = string.Empty;
                    string recommendedRegionDisplayName = string.Empty;
                    // An unknown location and the US location both fall back to the manager's
                    // default region.
                    if (regionFindResult == null || bucketLocation.Equals(S3Region.US))
                    {
                        // if no region found select default one
                        var defaultRegion = RegionEndpointManager.GetDefaultRegion();
                        authmodel.LoginRegion = defaultRegion.SystemName;

                        recommendRegionSystemname = defaultRegion.SystemName;
                        recommendedRegionDisplayName = defaultRegion.DisplayName;
                    }
                    else
                    {
                        authmodel.LoginRegion = regionFindResult.SystemName;

                        recommendRegionSystemname = regionFindResult.SystemName;
                        recommendedRegionDisplayName = regionFindResult.DisplayName;
                    }

                    s3Client.Dispose();
                    s3Client = clientCreator.CreateS3Client(authmodel);

                    // Both outcomes report ValidationFailed. Only a successful retry in the
                    // recommended region fills in the recommendation strings, which the caller can
                    // offer to the user.
                    if (await TryMultipartUpload(s3Client, bucket))
                    {
                        return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                            recommendRegionSystemname, 
                            recommendedRegionDisplayName);
                    }
                    else
                    {
                        return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                            string.Empty, 
                            string.Empty);
                    }
                }

                if (!GetBucketLocation(s3Client, authmodel.Bucket, out bucketLocation))
                {
                    return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.ValidationFailed,
                        string.Empty, 
                        string.Empty);
                }
                var lifecycleConfiguration = await s3Client.GetLifecycleConfigurationAsync(bucket);

                // Switching to the bucket's real location before the Glacier check makes that
                // check run against the region the bucket actually lives in.
                authmodel.LoginRegion = bucketLocation;

                bool permissionAvailable = await IsRetentionToGlacierAvailable(authmodel);

                // The checks run in precedence order. With existing rules and no permission, the
                // result is BucketContainsRules and not the Glacier code. Without permission
                // alone, the result is the Glacier code. With rules alone, the result is
                // BucketContainsRules. Only no rules plus permission gives Ok.
                if (lifecycleConfiguration.Configuration.Rules.Any() && //some lifecyclePolicy are set
                    !permissionAvailable                            // We do not have permission to modify lifecycle
                    )
                {
                    return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketContainsRules, string.Empty, string.Empty);
                }

                if (!permissionAvailable)
                {
                    return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.AWSRegionDoesNotSupportGlacierTransition, string.Empty, string.Empty);
                }

                if (lifecycleConfiguration.Configuration.Rules.Any())
                {
                    return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketContainsRules, string.Empty, string.Empty);
                }

                return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.Ok, string.Empty, string.Empty);
            }
            catch (AmazonS3Exception e) when (e.ErrorCode == "InvalidAccessKeyId" || e.ErrorCode == "SignatureDoesNotMatch")
            {
                // AmazonS3Exceptions with codes not listed in these filters fall through to the
                // general clause, so they end as InvalidCredentials unless they are detected as
                // connection loss.
                return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
                    string.Empty, 
                    string.Empty);
            }
            catch (AmazonS3Exception e) when (e.ErrorCode == "BadGateway")
            {
                return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                    string.Empty, 
                    string.Empty);
            }
            catch (HttpRequestException)
            {
                return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                    string.Empty, 
                    string.Empty);
            }
            catch (CredentialsValidationException ex)
            {
                LogValidationException(ex);
                // This is the only exception type that leaves the method, and it is logged first.
                throw;
            }
            catch (Exception ex)
            {
                if (ex.DetectConnectionLostException())
                {
                    return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                        string.Empty, 
                        string.Empty);
                }

                return new AWSCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials, 
                    string.Empty, 
                    string.Empty);
            }
            finally
            {
                // Runs on every return, so whichever client is current when the method exits is
                // disposed here.
                s3Client?.Dispose();
            }
        }

        protected override Exception ThrowBucketNotFoundException(string errorMessage)
        {
            // The return type is Exception, but the method throws directly. A caller writing throw
            // ThrowBucketNotFoundException(...) therefore gets the AWSBucketNotFoundException from
            // inside this call.
            throw new AWSBucketNotFoundException(errorMessage);
        }

        protected override Exception ThrowBucketKeyNotFoundException(string errorMessage)
        {
            throw new AWSBucketKeyNotFoundException(errorMessage);
        }

        /// <summary>
        /// Maps four error codes to exceptions. Any other code returns without throwing and leaves
        /// the decision to the caller. SignatureDoesNotMatch is not mapped here, unlike in
        /// ValidateCredentialsAsync.
        /// </summary>
        protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
        {
            if (s3Exception.ErrorCode == "NoSuchBucket")
            {
                throw ThrowBucketNotFoundException(s3Exception.Message);
            }
            else if (s3Exception.ErrorCode == "BadGateway")
            {
                throw new BadGatewayException(s3Exception.Message);
            }
            else if (s3Exception.ErrorCode == "InvalidAccessKeyId")
            {
                throw new InvalidCredentialsException(s3Exception.Message);
            }
            else if (s3Exception.ErrorCode == "PermanentRedirect")
            {
                // PermanentRedirect, where the bucket is addressed through the wrong region, is
                // reported as a missing bucket.
                throw new AWSBucketNotFoundException(s3Exception.Message);
            }
        }

        #endregion Override methods

    }
}
