/*
 * Validates S3-compatible credentials and endpoint settings by delegating to a cloud interaction
 * validation manager. The async method returns the raw validation result to its caller. The
 * blocking override is used by the generic S3 validation base, and it turns each failing code into
 * a CredentialsValidationException with a readable message. Both methods create a new validation
 * manager from the shared logger and configuration on every call. Region endpoints come from an
 * S3-compatible endpoint manager built in the constructor.
 */
using System;
using System.Threading.Tasks;
using CloudInteractionManager;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3Compatible;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using S3CompatibleCloudReplicatorLogic.Interfaces;
using S3GenericCloudReplicatorLogic.Managers;

namespace S3CompatibleCloudReplicatorLogic.Managers
{
  public class S3CompatibleValidationManager : S3ValidationManager<S3CompatibleAuthModel, S3CompatibleValidationParameters>, IS3CompatibleValidationManager
  {
    public S3CompatibleValidationManager(ILog logger, IConfiguration configuration) : base(logger, configuration)
    {
      // Assigned in the constructor so the base class sees the S3-compatible endpoint manager;
      // because the property is sealed, subclasses cannot override it.
      RegionEndpointManager = new S3CompatibleRegionEndpointManager(configuration, logger);
    }

    protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

    public override async Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
    {
      // Returns the result as it is, whatever its code; this method raises no exception for
      // failing codes.
      if (credentials is S3CompatibleAuthModel s3CompatibleAuthModel)
      {
        var cloudInteractionManager = new S3CompatibleCloudInteractionValidationManager(Logger, Configuration);
        return await cloudInteractionManager.ValidateCredentialsAsync(s3CompatibleAuthModel.AccessKey, s3CompatibleAuthModel.SecretKey,
          s3CompatibleAuthModel.LoginRegion, s3CompatibleAuthModel.Bucket, s3CompatibleAuthModel.ServiceUrl, s3CompatibleAuthModel.SignatureVersion);
      }
      // Any other auth model type is rejected with a plain Exception.
      throw new Exception($"Expecting credentials of type {typeof(S3CompatibleAuthModel).Name}, but found {credentials.GetType().Name}");
    }

    protected override void ValidateCredentialsAndThrow(string accessKey, string secretKey, string region, string bucket, string serviceURL, bool allowBucketRules, string signatureVersion)
    {
      var amazonCloudInteractionManager = new S3CompatibleCloudInteractionValidationManager(Logger, Configuration);
      // Blocks on the async validation through .Result, so a failure inside it surfaces as an
      // AggregateException.
      var result = amazonCloudInteractionManager.ValidateCredentialsAsync(accessKey, secretKey, region, bucket, serviceURL, signatureVersion).Result;

      Logger.LogInfo($"{nameof(S3CompatibleValidationManager)}::Start validation of cloud parameters. Result: {result.S3CredentialsModelValidationEnum}");

      // Codes not listed here, success included, fall through to the final log line without
      // throwing.
      switch (result.S3CredentialsModelValidationEnum)
      {
        // A failure to list endpoint regions is reported as a connectivity or Service URL problem.
        case Common.CloudReplicatorValidationAndErrorCodes.S3GetAllEndpointRegions:
          throw new CredentialsValidationException(result, $"No internet connection or incorrect Service URL");
        case Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection:
          throw new CredentialsValidationException(result, $"Validation failed");
        case Common.CloudReplicatorValidationAndErrorCodes.InvalidCredentials:
          throw new CredentialsValidationException(result, $"Invalid access or security key");
        case Common.CloudReplicatorValidationAndErrorCodes.S3RegionDoesNotExist:
          throw new CredentialsValidationException(result, $"Region {region} does not exist");
        case Common.CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist:
          throw new CredentialsValidationException(result, $"Bucket does not exist. Bucket name: '{bucket}'");
        case Common.CloudReplicatorValidationAndErrorCodes.S3InvalidRegion:
          // The message names the recommended region when the service returned one, e.g. region
          // us-east with recommendation us-east-1 gives "Invalid region: us-east. Recommended
          // region: us-east-1".
          if (string.IsNullOrEmpty(result.RecommendedRegion))
            throw new CredentialsValidationException(result, $"Invalid region: {region}. No recommended region.");
          else
            throw new CredentialsValidationException(result, $"Invalid region: {region}. Recommended region: {result.RecommendedRegion}");
        // Existing bucket rules count as an error only when the caller disallows them; otherwise
        // validation passes.
        case Common.CloudReplicatorValidationAndErrorCodes.BucketContainsRules:
          if (!allowBucketRules)
            throw new CredentialsValidationException(result, $"Bucket '{bucket}' already contain rules.");
          break; //means that everything is ok
        case Common.CloudReplicatorValidationAndErrorCodes.IncorrectSignatureVersion:
          // Lists the accepted signature versions, joined with a comma and a space.
          throw new CredentialsValidationException(result, $"Incorrect signature version '{signatureVersion}'. Available versions: {S3CompatibleConstants.S3CompatableSignatureVersions.IEnumerableToString(", ")}");
      }

      Logger.LogInfo($"{nameof(S3CompatibleValidationManager)}::ValidateCredentialsAndThrowAll parameters are valid.");
    }
  }
}
