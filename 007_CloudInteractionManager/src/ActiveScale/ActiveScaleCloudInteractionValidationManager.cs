/*
 * Validates ActiveScale credentials and bucket settings by making real S3 calls against the given
 * service URL, and turns each outcome into a validation result code. The subclass gives the base
 * validation manager an AWS region endpoint manager, an S3 client manager and ActiveScale-specific
 * exception types. ValidateCredentialsAsync builds its own clients through
 * ActiveScaleClientStrategy from an ActiveScaleAuthModel. It lists buckets, then probes with a
 * multipart upload; if that probe fails, it looks up the bucket's real location, switches the
 * login region and probes again before reporting. Each client is disposed before the next one is
 * made, and the last one in the finally block.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.ActiveScale.Exceptions;
using CloudInteractionManager.AWS;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.ActiveScale;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.ActiveScale
{
  public class ActiveScaleCloudInteractionValidationManager :
    S3CloudInteractionValidationManager
  {
    protected override IS3ClientManager S3ClientManager { get; set; }

    protected override IRegionEndpointManager RegionEndpointManager { get; set; }

    public ActiveScaleCloudInteractionValidationManager(ILog logger, IConfiguration configuration)
      : base(logger, configuration)
    {
    }

    /// <summary>
    /// InitializeS3Client builds its manager from RegionEndpointManager, so this has to run first
    /// for that manager to be non-null.
    /// </summary>
    protected override void InitializeRegionEndpointManager()
    {
      RegionEndpointManager = new AWSRegionEndpointManager( configuration, logger );
    }

    protected override void InitializeS3Client()
    {
      S3ClientManager = new S3ClientManager(RegionEndpointManager, logger);
    }

    /// <summary>
    /// Throws directly instead of returning; the Exception return type only lets callers write
    /// throw ThrowBucketNotFoundException(...) so the compiler treats the path as ended.
    /// </summary>
    protected override Exception ThrowBucketNotFoundException(string errorMessage)
    {
      throw new ActiveScaleBucketNotFoundException(errorMessage);
    }

    protected override Exception ThrowBucketKeyNotFoundException(string errorMessage)
    {
      throw new ActiveScaleBucketKeyNotFoundException(errorMessage);
    }

    /// <summary>
    /// Logs the error, then maps known codes to typed exceptions: NoSuchBucket and
    /// PermanentRedirect both become bucket-not-found, and BadGateway and InvalidAccessKeyId get
    /// their own types; any other code returns without throwing.
    /// </summary>
    protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
    {
      LogValidationException( s3Exception );

      if( s3Exception.ErrorCode == "NoSuchBucket" )
      {
        throw ThrowBucketNotFoundException(s3Exception.Message);
      }

      if( s3Exception.ErrorCode == "BadGateway" )
      {
        throw new BadGatewayException( s3Exception.Message );
      }

      //AccessKey
      if( s3Exception.ErrorCode == "InvalidAccessKeyId" )
      {
        throw new InvalidCredentialsException( s3Exception.Message );
      }

      if( s3Exception.ErrorCode == "PermanentRedirect" )
      {
        throw ThrowBucketNotFoundException( s3Exception.Message );
      }
    }

    /// <summary>
    /// Every handled failure comes back as a result code rather than an exception; the two region
    /// fields are filled only when the bucket becomes reachable after switching to a recommended
    /// region.
    /// </summary>
    public override async Task<S3CredentialsModelValidationResult> ValidateCredentialsAsync(
      string accessKey,
      string secretKey,
      string region, string bucket, string serviceURL, string signatureVersion = null)
    {
      IAmazonS3 s3Client = null;
      ActiveScaleAuthModel authModel = null;
      IS3ClientStrategy clientCreator = new ActiveScaleClientStrategy(RegionEndpointManager);
      S3Region bucketLocation = null;

      try
      {
        CheckCredentilasForEmptiness( accessKey, secretKey, bucket, region );

        // Checked after the emptiness check; an empty URL yields ServiceURLNotSpecified before any
        // network call.
        if( string.IsNullOrEmpty( serviceURL ) )
        {
          return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.ServiceURLNotSpecified,
            string.Empty, string.Empty );
        }

        ActiveScaleAuthModel authParamsObject = new ActiveScaleAuthModel()
        {
          AccessKey = accessKey,
          Bucket = bucket,
          LoginRegion = region,
          SecretKey = secretKey,
          ServiceUrl = serviceURL
        };
        authModel = authParamsObject;

        s3Client = clientCreator.CreateS3Client( authModel );

        ListBucketsResponse buckets = await s3Client.ListBucketsAsync();
        // SingleOrDefault throws if the listing holds the same name twice, and that ends in the
        // general catch below.
        S3Bucket targetBucket = buckets.Buckets.SingleOrDefault( b => b.BucketName == bucket );
        if( targetBucket == null )
        {
          return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
            string.Empty, string.Empty );
        }

        // A failed probe here is treated as a possibly wrong login region, not as bad credentials.
        bool isValid = await TryMultipartUpload(s3Client, bucket);

        if( !isValid )
        {
          try
          {
            // The listing is repeated only to tell a dropped connection from a region mismatch;
            // any other exception from it is swallowed and region recovery goes on.
            await s3Client.ListBucketsAsync();
          }
          catch( Exception e )
          {
            if (ErrorsHelper.DetectConnectionLostException(e))
            {
              return new ActiveScaleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
                 string.Empty, string.Empty);
            }
          }

          // A fresh client is built from the still unchanged auth model just for the location
          // lookup.
          s3Client.Dispose();
          s3Client = clientCreator.CreateS3Client( authModel );
          var isLocationFound = GetBucketLocation( s3Client, authModel.Bucket, out bucketLocation );
          if( !isLocationFound )
          {
            return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
            string.Empty, string.Empty );
          }

          // Matches the bucket location value against the known endpoints by SystemName; a
          // location equal to no SystemName leaves region1 null.
          RegionEndpoint region1 =
            RegionEndpointManager.RegionEndpoints.FirstOrDefault( er => er.SystemName == bucketLocation.Value );

          string recommendRegionSystemname = string.Empty;
          string recommendedRegionDisplayName = string.Empty;
          //If Region is not valid - Determined default US region!
          if( ( region1 == null ) || bucketLocation.Equals( S3Region.US ) )
          {
            RegionEndpoint regionEndpoint = RegionEndpointManager.GetDefaultRegion();
            // LoginRegion is overwritten on the auth model, so the client rebuilt at the next
            // CreateS3Client call is made with the recommended region.
            authModel.LoginRegion = regionEndpoint.SystemName;
            recommendRegionSystemname = regionEndpoint.SystemName;
            recommendedRegionDisplayName = regionEndpoint.DisplayName;
          }
          else
          {
            authModel.LoginRegion = region1.SystemName;
            recommendRegionSystemname = region1.SystemName;
            recommendedRegionDisplayName = region1.DisplayName;
          }

          s3Client.Dispose();
          s3Client = clientCreator.CreateS3Client( authModel );
          isValid = await TryMultipartUpload(s3Client, bucket);

          // Both outcomes report BucketDoesNotExist; only a successful second probe carries the
          // recommended region names back to the caller.
          if( isValid )
          {
            return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
              recommendRegionSystemname,
              recommendedRegionDisplayName );
          }

          return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
           string.Empty, string.Empty );
        }
        // Normal path: the upload probe passed, so only the location lookup and the lifecycle
        // check remain.
        bool isLocationFound1 = GetBucketLocation( s3Client, authModel.Bucket, out bucketLocation );
        if( !isLocationFound1 )
        {
          return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist,
           string.Empty, string.Empty );
        }

        // Any lifecycle rule on the bucket gives BucketContainsRules, even though the credentials
        // and the upload probe worked.
        var cycles = await s3Client.GetLifecycleConfigurationAsync(bucket);
        if (cycles.Configuration.Rules.Any())
        {
          return new ActiveScaleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.BucketContainsRules,
            string.Empty, string.Empty);
        }

        return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.Ok,
          string.Empty, string.Empty );
      }
      catch( AmazonS3Exception e ) when ( e.ErrorCode == "InvalidAccessKeyId" || e.ErrorCode == "SignatureDoesNotMatch" || e.ErrorCode == "Forbidden" )
      {
        LogValidationException(e);
        return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.InvalidCredentials,
          string.Empty, string.Empty );
      }
      catch( AmazonS3Exception e ) when ( e.ErrorCode == "BadGateway" )
      {
        LogValidationException(e);
        return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
          string.Empty, string.Empty );
      }
      catch( HttpRequestException e )
      {
        // A raw HTTP failure is taken as lost connectivity, not as bad credentials.
        LogValidationException(e);
        return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
          string.Empty, string.Empty );
      }
      catch( Exception e )
      {
        // Anything else counts as a connection loss if the helper detects one, and is otherwise
        // ValidationFailed.
        LogValidationException(e);
        if (ErrorsHelper.DetectConnectionLostException(e))
        {
          return new ActiveScaleCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes.NoInternetConnection,
            string.Empty, string.Empty);
        }
        return new ActiveScaleCredentialsModelValidationResult( CloudReplicatorValidationAndErrorCodes.ValidationFailed,
          string.Empty, string.Empty );
      }
      finally
      {
        // s3Client holds only the latest client; earlier ones were disposed at the points where
        // they were replaced.
        s3Client?.Dispose();
      }
    }
  }
}
