/*
 * Exposes two HTTP endpoints for the replicator named in the route: one sets bucket lifecycle
 * retention, the other lists S3 regions. Each endpoint first resolves the replicator by name and
 * checks it through ControllerHelper, then hands the work to services the constructor fetched from
 * the resolver. Credentials arrive through AWSAuthModelBinder from request headers. Every failure
 * becomes a BadRequest whose body AWSModelConverters builds with an error code. The empty
 * constructor leaves every property null, so they must be assigned before a request reaches either
 * action.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Common.Models;
using Common.Exceptions;
using ReplicatorCommon.Exceptions;
using Microsoft.Extensions.Configuration;
using DataAccessLayer.Entities.AWS;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using Common.Interfaces;
using AWSCloudReplicatorLogic.Interfaces;
using ReplicatorCommon.Attributes;
using Common.Models.S3Compatible;
using Common.Models.AWS;
using S3GenericCloudReplicatorLogic.Interfaces;
using Common;
using Common.Helpers;
using ReplicatorCommon.Helpers;

namespace AWSCloudReplicatorLogic.Controllers
{
    /// <summary>
    /// Controller for managing S3 cloud configuration
    /// </summary>
    [CloudReplicatorController]
    public class AWSConfigurationController : Controller
    {
        /// <summary>
        /// Empty constructor
        /// </summary>
        public AWSConfigurationController() { }

        /// <summary>
        /// Constructor for AWSConfigurationController
        /// </summary>
        /// <param name="configuration">Configuration DI</param>
        /// <param name="resolver">Cloud replicator resolver</param>
        /// <param name="logger">Logger DI</param>
        public AWSConfigurationController(IConfiguration configuration, ICloudReplicatorResolver resolver, ILog logger)
        {
            // The lifecycle and validation services are looked up once, by the fixed name
            // "AWSCloudReplicator" rather than the route's replicatorName, and reused by every
            // request this instance handles.
            Configuration = configuration;
            CloudReplicationResolver = resolver;
            Logger = logger;
            ModelConverter = new AWSModelConverters();
            LifeCycleConfiguration = resolver.GetServiceByName<IAWSLifeCycleConfigurator>("AWSCloudReplicator");
            AWSValidationManager = resolver.GetServiceByName<IAWSValidationManager>("AWSCloudReplicator");
        }
        public IAWSLifeCycleConfigurator LifeCycleConfiguration { get; set; }
        public IAWSValidationManager AWSValidationManager { get; set; }
        /// <summary>
        /// Configuration DI
        /// </summary>
        public IConfiguration Configuration { get; set; }

        /// <summary>
        /// Cloud replicator resolver
        /// </summary>
        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        /// <summary>
        /// Logger DI
        /// </summary>
        public ILog Logger { get; set; }

        /// <summary>
        /// Model converter for conversion DB models to DTO models and back
        /// </summary>
        private AWSModelConverters ModelConverter { get; set; }

        /// <summary>
        /// Checks the body, blocks until the lifecycle service has configured the bucket, and
        /// replies Ok with a result wrapping the Ok code; any rejection or failure falls into the
        /// catch blocks below.
        /// </summary>
        [HttpPost]
        [Route("api/v2/{replicatorName}/configuration/bucketRetention")]
        public IActionResult ConfigureRetentionBeforeGoingToGlacier(
            string replicatorName,
            [ModelBinder(BinderType = typeof(Controllers.AWSJobModelBinder.AWSAuthModelBinder))]AWSAuthModel credentials,
            [FromBodyAttribute]AWSBucketRetentionConfigModel bucketRetentionConfig)
        {
            try
            {
                //get corresponding replicator
                var logicReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                ControllerHelper.CheckReplicatorAndThrowErrorIfNotExist<AWSCloudReplicator>(logicReplicator);
                // This null check must come before the log line below, which reads fields of the
                // body.
                if (bucketRetentionConfig == null)
                {
                    throw new ArgumentException("Incorrect retention parameters");
                }
                // Logged before the range checks, so rejected values still appear in the log
                // together with the bucket name.
                Logger.LogInfo($"Start setting retentions. S3 to Glacier: {bucketRetentionConfig.RetentionDaysFromS3ToGlacier} days. " +
                    $"Cleaning incomplete uploads: {bucketRetentionConfig.RetentionToCleanUpIncompleteUploads}."+
                    $" Bucket {credentials.Bucket}");
                if (bucketRetentionConfig.RetentionDaysFromS3ToGlacier < -1)
                {
                    throw new ArgumentException("Bucket S3 to Glacier retention should be positive or zero");
                }
                // Zero or a negative value is rejected. For example, 0 throws ArgumentException
                // here, and the final catch maps it to RetentionConfigurationError.
                if (bucketRetentionConfig.RetentionToCleanUpIncompleteUploads <= 0)
                {
                    throw new ArgumentException("Clean up incomplete uploads retention should be positive");
                }
                // Wait blocks the request thread, and any failure inside the task surfaces as an
                // AggregateException, which is why the first catch unwraps it.
                LifeCycleConfiguration.ConfigureBucket(
                        credentials,
                        bucketRetentionConfig.RetentionDaysFromS3ToGlacier,
                        bucketRetentionConfig.RetentionToCleanUpIncompleteUploads
                    ).Wait();
                Logger.LogInfo($"Setting retentions was successfull. Bucket: {credentials.Bucket}. "+
                    $"From S3 to Glacier: {bucketRetentionConfig.RetentionDaysFromS3ToGlacier} days. "+
                    $"Cleanup incomplete uploads: {bucketRetentionConfig.RetentionToCleanUpIncompleteUploads} days");
                var result = ModelConverter.Convert(
                        new ProcessOperationModelResult(CloudReplicatorValidationAndErrorCodes.Ok));
                return Ok(result);
            }
            catch (AggregateException ae)
            {
                Logger.LogError( $"Aggregate exception occured. Inner: {ae.InnerException.Message}" );
                // Classifies by the innermost exception, so a connection or credentials error
                // nested at any depth still gets its own code instead of the generic retention
                // code.
                var innerMost = ErrorsHelper.GetInnerMostExceptionOrSelf(ae);
                //special cases for connection exception and validation exceptions
                if(innerMost is NoInternetConnectionException noConEx)
                {
                    // A lost connection maps to the NoInternetConnection code.
                    var err = ModelConverter.Convert(noConEx, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                    return BadRequest(err);
                }
                else if (innerMost is CredentialsValidationException credValidationException)
                {
                    // A credentials failure reports the code carried by its own validation result
                    // rather than a fixed code.
                    var err = ModelConverter.Convert(credValidationException, credValidationException.ValidationResult.Code);
                    return BadRequest(err);
                }
                else
                {
                    var err = ModelConverter.Convert(ae, (int)CloudReplicatorValidationAndErrorCodes.RetentionConfigurationError);
                    return BadRequest(err);
                }
            }
            catch (NoInternetConnectionException noInetEx)
            {
                // These two catches give the same codes when the exceptions are thrown directly
                // rather than wrapped by the task, so callers see one mapping either way.
                var err = ModelConverter.Convert(noInetEx, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                return BadRequest(err);
            }
            catch (CredentialsValidationException credEx)
            {
                var err = ModelConverter.Convert(credEx, credEx.ValidationResult.Code);
                return BadRequest(err);
            }
            catch (Exception ex)
            {
                // Everything else, including the ArgumentExceptions from the checks above, is
                // logged and reported as RetentionConfigurationError.
                Logger.LogError(ex.Message);
                var err = ModelConverter.Convert(ex, (int)CloudReplicatorValidationAndErrorCodes.RetentionConfigurationError);
                return BadRequest(err);
            }
        }

        /// <summary>
        /// Returns all S3 regions 
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/v2/{replicatorName}/configuration/s3Regions")]
        public IActionResult GetAllRegions(string replicatorName)
        {
            // Takes no credentials; after the replicator check, the list comes straight from the
            // validation service.
            Logger.LogInfo("Getting all s3 regions");
            try
            {
                //get corresponding replicator
                var logicReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                ControllerHelper.CheckReplicatorAndThrowErrorIfNotExist<AWSCloudReplicator>(logicReplicator);
                var regions = AWSValidationManager.GetS3Regions();
                return Ok(regions);
            }
            catch(Exception ex)
            {
                var retString = $"Error getting all s3 regions. Message: {ex.Message}";
                Logger.LogError( retString );
                // Any failure, including a failed replicator check, is reported with the
                // S3GetAllRegions code.
                var error = ModelConverter.Convert(ex, (int)CloudReplicatorValidationAndErrorCodes.S3GetAllRegions);
                return BadRequest(error);
            }
        }
    }
}
