/*
 * Exposes an HTTP POST endpoint that checks a bucket lifecycle rule and passes it to a bucket
 * configuration service resolved at construction. A request first confirms that the named
 * replicator exists, then rejects non-positive day counts, then awaits the bucket configuration.
 * Any exception becomes a BadRequest carrying a RequestErrorModel. Its code is chosen from the
 * exception type, and the general handler classifies by the innermost exception so wrapped
 * failures still map to specific codes.
 */
using BackBlazeReplicatorLogic.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.BackBlaze;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Attributes;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Helpers;
using ReplicatorCommon.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using ControllerHelper = ReplicatorCommon.Helpers.ControllerHelper;

namespace BackBlazeReplicatorLogic.Controllers
{
	[CloudReplicatorController]
	public class BackBlazeConfigurationController: Controller
    {
        #region Constructor

        public BackBlazeConfigurationController(IConfiguration configuration, ICloudReplicatorResolver resolver, ILog logger)
        {
            this.Logger = logger;

            this.CloudReplicationResolver = resolver;

            // The service is looked up under a fixed name, so requests configure through whatever
            // is registered as BackBlazeReplicator whatever replicatorName the route carries.
            BackBlazeBucketConfiguration = resolver.GetServiceByName<IBackBlazeBucketConfiguration>("BackBlazeReplicator");

            ModelConverter = new BackBlazeModelConverters();
        }

        #endregion

        #region Properties

        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        public ILog Logger { get; set; }

        public IBackBlazeBucketConfiguration BackBlazeBucketConfiguration { get; set; }

        private BackBlazeModelConverters ModelConverter { get; set; }

        #endregion

        #region Actions

        #region MainActions

        [Route("api/v2/{replicatorName}/configuration/bucketLifeCycleRule")]
		[HttpPost]
		public async Task<IActionResult> SetBucketLifeCycleRules(string replicatorName,
			[ModelBinder(BinderType = typeof(BackBlazeAuthModelBinder))]BackBlazeAuthModel credentials, string bucketName, [FromBody]BackBlazeLifeCycleRule lifeCycleRule)
		{
			try
			{
                ControllerHelper.CheckReplicatorAndThrowErrorIfNotExist<BackBlazeReplicator>(CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName));

                // Both day counts must be at least 1, so 0 or -3 is rejected. The
                // ArgumentException is handled by the general catch below.
                if (lifeCycleRule.DaysFromHidingToDeleting <= 0)
                {
                    throw new ArgumentException(
                        "Backblaze bucket lifecycle rule. Days from hiding to deleting should be positive");
                }

                if (lifeCycleRule.DaysFromUploadingToHiding <= 0)
                {
                    throw new ArgumentException(
                        "Backblaze bucket lifecycle rule. Days from uploading to hiding should be positive");
                }

                // CancellationToken.None is passed, so the request's abort signal never reaches
                // the configuration call.
                await BackBlazeBucketConfiguration.ConfigureBucket(credentials, lifeCycleRule.DaysFromHidingToDeleting, lifeCycleRule.DaysFromUploadingToHiding, lifeCycleRule.FileNamePrefix, CancellationToken.None);
				// A ProcessOperationModelResult with code Ok signals success; the client gets no
				// rule details back.
				return Ok(ModelConverter.Convert(new ProcessOperationModelResult(CloudReplicatorValidationAndErrorCodes.Ok)));
            }
			catch (NoInternetConnectionException no)
			{
				// Handles a NoInternetConnectionException that is thrown directly; wrapped ones
				// reach the general catch and get the same code there.
				RequestErrorModel error = ModelConverter.Convert(no, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
				return BadRequest(error);
			}
			catch (BackBlazeReplicatorLogic.Exceptions.BackBlazeCredentialsValidationException cred)
			{
				RequestErrorModel error = ModelConverter.Convert(cred, cred.ValidationResult.Code);
				return BadRequest(error);
			}
			catch (Exception e)
			{
				RequestErrorModel error = null;
				// Classification uses the innermost exception so that failures wrapped by other
				// layers are still recognised. The checks run in order: connection errors, then
				// BackBlaze credential errors, then generic credential errors.
				Exception realException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
				// Only the outer message is logged, and only on this path, before classification.
				Logger.LogError(e.Message);
				// A server connection error is reported to the client as NoInternetConnection, the
				// same as a missing connection.
				if (realException is NoInternetConnectionException ||
				    realException is CloudInteractionManager.BackBlaze.Exceptions.BackBlazeServerConnectionErrorException)
				{
					error = ModelConverter.Convert(realException, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
					return BadRequest(error);
				}

				if (realException is BackBlazeReplicatorLogic.Exceptions.BackBlazeCredentialsValidationException backBlazeCredError)
				{
					error = ModelConverter.Convert(backBlazeCredError,  backBlazeCredError.ValidationResult.Code);
					return BadRequest(error);
				}

				if (realException is CredentialsValidationException credError)
				{
					error = ModelConverter.Convert(credError,  credError.ValidationResult.Code);
					return BadRequest(error);
				}

				// Anything unrecognised, including the day-count ArgumentExceptions, gets
				// RetentionConfigurationError. This error is built from the outer exception e
				// rather than from realException.
				error = ModelConverter.Convert(e, (int)CloudReplicatorValidationAndErrorCodes.RetentionConfigurationError);
				return BadRequest(error);
			}
		}

        #endregion

        #endregion
    }
}
