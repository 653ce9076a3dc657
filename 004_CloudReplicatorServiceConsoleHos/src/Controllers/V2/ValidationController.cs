/*
 * Serves the v2 validation endpoints: checking a replicator's storage settings, and reporting
 * heartbeats for one replicator or for all of them. Settings validation resolves the replicator by
 * its route name and maps the bound input model to an auth model. It then awaits the replicator's
 * ValidationManager and logs a per-provider summary before converting the result. Heartbeats
 * combine uptime and version data from the ValidationManager with the id and friendly name stored
 * in ControllersHelper.ReplicatorsList. A replicator therefore has to be both resolvable and
 * listed there. Errors become RequestErrorModel values with codes from
 * CloudReplicatorValidationAndErrorCodes and are returned as 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using Common.Models.AWS;
using Common.Models.BackBlaze;
using Common.Models.S3Compatible;
using Common.Models.SimpleFileTransfer;
using CloudReplicatorServiceConsoleHost.Binders;
using ReplicatorCommon.ControllerModels.Converters;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon.Exceptions;
using CloudReplicatorServiceConsoleHost.Helpers;
using ReplicatorCommon;

namespace CloudReplicatorServiceConsoleHost.Controllers.V2
{
	/// <summary>
	/// Validation controller.
	/// </summary>
	public class ValidationController : Controller
	{
		/// <summary>
		/// Instance of logger.
		/// </summary>
		public ILog Logger { get; set; }

		/// <summary>
		/// Registered cloud replicator resolver.
		/// </summary>
		public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ValidationController"/> class.
		/// </summary>
		/// <param name="log">Log instance.</param>
		/// <param name="resolver">Resolver.</param>
		public ValidationController(ILog log, ICloudReplicatorResolver resolver)
		{
			CloudReplicationResolver = resolver;
			Logger = log;
		}

		/// <summary>
		/// Validate the specified model.
		/// </summary>
		/// <returns>
		/// Task.
		/// </returns>
		/// <param name="model">Model.</param>
		/// <param name="replicatorName">Cloud replicator name</param>
		[Route("api/v2/{replicatorName}/validation/validateSettings"), HttpPost]
		public async Task<IActionResult> ValidateSettingsAsync(string replicatorName, [ModelBinder(BinderType = typeof(ValidationInputModelBinder))][FromBody]ValidationInputModelBase model)
		{
			// converters stays null if the failure happens before it is set, and the catch blocks
			// then return a 400 whose value is null.
			ModelConverters converters = null;
			IActionResult result;
			CredentialsModelValidationResult res;

			try
			{
				ControllersHelper.LogRequestInformation(Logger, HttpContext.Request);

				// This is thrown before any converter is obtained, so the general catch returns a
				// 400 whose value is null, not a ValidationFailed model.
				if (model == null)
				{
					throw new ArgumentException("Incorrect authentication parameters");
				}

				var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
				converters = ControllersHelper.GetModelConverter(rep);
				ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);

				// ControllersHelper maps the bound validation input to an auth model before the
				// replicator's ValidationManager receives it.
				var auth = ControllersHelper.GetAuthModelByValidationInputModel(model);
				res = await rep.ValidationManager.ValidateSettingsAsync(auth);
				// Logging is given both the result and the original input, because fields such as
				// bucket, region and path exist only on the input.
				LogValidationResult(res, model);

				result = Ok(converters.Convert(res));
				return result;
			}
			catch (NoInternetConnectionException nice)
			{
				Logger.LogError(nice.Message);
				var serverError = converters?.Convert(nice, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
				return BadRequest(serverError);
			}
			catch (CredentialsValidationException cve)
			{
				Logger.LogError(cve.Message);
				var serverError = converters?.Convert(cve, cve.ValidationResult.Code);
				return BadRequest(serverError);
			}
			catch (AggregateException ae)
			{
				Logger.LogError(ae.Message);

				RequestErrorModel error;
				// Only the aggregate's first inner exception is checked. A credentials failure
				// there keeps its own validation code, and anything else becomes ValidationFailed.
				if (ae.InnerException is CredentialsValidationException cve)
				{
					error = converters?.Convert(cve, cve.ValidationResult.Code);
					return BadRequest(error);
				}

				error = converters?.Convert(ae, (int)CloudReplicatorValidationAndErrorCodes.ValidationFailed);
				return BadRequest(error);
			}
			catch (Exception e)
			{
				Logger.LogError(e.Message);
				var code = (int)CloudReplicatorValidationAndErrorCodes.ValidationFailed;
				var error = converters?.Convert(e, code);
				return BadRequest(error);
			}
		}

		/// <summary>
		/// Return cloud replicator heartbeat.
		/// </summary>
		/// <returns>Server status.</returns>
		/// <param name="replicatorName">Cloud replicator name.</param>
		[Route("api/v2/{replicatorName}/validation/heartbeat"), HttpGet]
		public IActionResult Hearbeat(string replicatorName)
		{
			var version = "v2";
			int replicatorId = 0;
			string replicatorFriendlyName = string.Empty;
			ModelConverters converters = null;

			try
			{
				var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
				converters = ControllersHelper.GetModelConverter(rep);
				ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);

				var uptime = rep.ValidationManager.Uptime;
				var v = rep.ValidationManager.Version;
				var dbVersion = rep.ValidationManager.DatabaseVersion;
				Logger.LogTrace($"Heartbeat. Uptime: {uptime}. Version: {v}. Database version: {dbVersion}");

				// Combines the fixed route version with the name. For example, replicatorName
				// "aws" gives ReplicatorString "v2//aws".
				var reversionAndId = version + "//" + replicatorName;
				// A failed lookup is replaced by an exception that names the replicator, and the
				// outer catch reports it as HearbeatError.
				try
				{
					var v1 = ControllersHelper.ReplicatorsList[replicatorName];
					replicatorId = v1.Key;
					replicatorFriendlyName = v1.Value;
				}
				catch (Exception)
				{
					throw new Exception($"No cloud replicator id with name '{replicatorName}' was found");
				}

				return Ok(new HeartbeatModel { Uptime = uptime, Version = v, DatabaseVersion = dbVersion, ReplicatorString = reversionAndId, ReplicatorId = replicatorId, ReplicatorFriendlyName = replicatorFriendlyName });
			}
			catch (Exception e)
			{
				var error = converters?.Convert(e, (int)CloudReplicatorValidationAndErrorCodes.HearbeatError);
				return BadRequest(error);
			}
		}

		/// <summary>
		/// Return all cloud replicators heartbeats.
		/// </summary>
		/// <returns>Server statuses.</returns>
		[Route("api/v2/validation/heartbeatall"), HttpGet]
		public IActionResult HearbeatAll()
		{
			// No converter is obtained in this method, so the catch builds its RequestErrorModel
			// directly.
			var version = "v2";
			int replicatorId = 0;
			string replicatorFriendlyName = string.Empty;
			var heartbeats = new List<HeartbeatModel>();

			try
			{
				//This method returns all existing replicators including outdated.Use it with caution.
				var cloudReplicatorNames = CloudReplicatorServiceConsoleHost.Helpers.ControllersHelper.ReplicatorsList
					.Select(s => s.Key);

				// The names come from ReplicatorsList, and ToList copies them before the loop
				// starts. A name whose replicator fails the existence check is logged as
				// unsupported and skipped, so the returned list can be shorter than
				// ReplicatorsList.
				foreach (string replicatorName in cloudReplicatorNames.ToList())
				{
					var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);

					bool reply = false;

					try
					{
						ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);
						reply = true;
					}
					catch (Exception)
					{
						Logger.LogWarning($"Cloud replicator with name {replicatorName} is not supported.");
					}

					if (reply == true)
					{
						var uptime = rep.ValidationManager.Uptime;
						var v = rep.ValidationManager.Version;
						var dbVersion = rep.ValidationManager.DatabaseVersion;
						Logger.LogTrace($"Heartbeat. Uptime: {uptime}. Version: {v}. Database version: {dbVersion}");

						var reversionAndId = version + "//" + replicatorName;
						// The name was taken from ReplicatorsList itself, but if the lookup still
						// throws, the whole call fails with HearbeatError and no partial list is
						// returned.
						try
						{
							var v1 = ControllersHelper.ReplicatorsList[replicatorName];
							replicatorId = v1.Key;
							replicatorFriendlyName = v1.Value;
						}
						catch (Exception)
						{
							throw new Exception($"No cloud replicator id with name '{replicatorName}' was found");
						}

						// replicatorId and replicatorFriendlyName are reassigned on every pass
						// before this line, so values never carry over from an earlier replicator.
						heartbeats.Add(new HeartbeatModel { Uptime = uptime, Version = v, DatabaseVersion = dbVersion, ReplicatorString = reversionAndId, ReplicatorId = replicatorId, ReplicatorFriendlyName = replicatorFriendlyName });
					}
				}

				return Ok(heartbeats);
			}
			catch (Exception e)
			{
				var error = new RequestErrorModel
				{
					Error = e.Message,
					ErrorCode = (int)CloudReplicatorValidationAndErrorCodes.HearbeatError,
					ErrorType = e.GetType().Name,
				};

				return BadRequest(error);
			}
		}

		/// <summary>
		/// Writes an info line that summarises a validation attempt, choosing which fields to log
		/// from the runtime types of the result and the input. Each block logs only when the result
		/// and the input both have the matching provider type, so an unknown or mismatched pair
		/// logs nothing. The checks are separate ifs, so a result type that derives from more than
		/// one of these classes logs once for each match.
		/// </summary>
		void LogValidationResult(CredentialsModelValidationResult result, ValidationInputModelBase validationModel)
		{
			var awsResult = result as AWSCredentialsModelValidationResult;
			if (awsResult != null)
			{
				var inp = validationModel as AWSValidationInputModel;
				if (inp != null)
				{
					Logger.LogInfo("Validate settings for bucket: " + inp.Bucket + " in region " + inp.Region + ". Result: " +
						$"{awsResult.S3CredentialsModelValidationEnum}. " + "Recommended region: " + awsResult.RecommendedRegion);
				}
			}

			// Unlike the AWS block, the S3 and S3-compatible blocks log the ServiceURL from the
			// input and no recommended region.
			var s3Result = result as S3CredentialsModelValidationResult;
			if (s3Result != null)
			{
				var inp = validationModel as S3ValidationInputModel;
				if (inp != null)
				{
					Logger.LogInfo("Validate settings for bucket: " + inp.Bucket + " in region " + inp.Region + ". ServiceURL: " + inp.ServiceURL +
						"." + $" Result: {s3Result.S3CredentialsModelValidationEnum}.");
				}
			}

			var s3CompatibleResult = result as S3CompatibleCredentialsModelValidationResult;
			if (s3CompatibleResult != null)
			{
				var inp = validationModel as S3CompatibleValidationInputModel;
				if (inp != null)
				{
					Logger.LogInfo("Validate settings for bucket: " + inp.Bucket + " in region " + inp.Region + ". ServiceURL: " + inp.ServiceURL +
						"." + $" Result: {s3CompatibleResult.S3CredentialsModelValidationEnum}.");
				}
			}

			// File-transfer results log the path and also the DiskMarkGuid that the result
			// returned.
			var fileTransferValidationResult = result as SimpleFileTransferValidationResult;
			if (fileTransferValidationResult != null)
			{
				var inp = validationModel as SimpleFileTransferValidationInputModel;
				if (inp != null)
				{
					Logger.LogInfo("Validate settings for path: " + inp.FilePath + ". Result: " +
								   $"{fileTransferValidationResult.SimpleFileTransferValidationResultEnum}. " +
								   "DiskMarkGuid value: " + fileTransferValidationResult.DiskMarkGuid);
				}
			}

			// The Backblaze and Azure blocks log only the bucket or container name along with the
			// status enum.
			var bbResult = result as BackBlazeCredentialsModelValidationResult;
			if (bbResult != null)
			{
				var inp = validationModel as BackBlazeValidationInputModel;
				if (inp != null)
				{
					Logger.LogInfo("Validate settings for bucket: " + inp.BucketName + ". " +
						$"Result: {bbResult.BackBlazeCredentialsModelValidationEnum}");
				}
			}

			var azResult = result as AzureCredentialsModelValidationResult;
			if (azResult != null)
			{
				var inp = validationModel as AzureValidationInputModel;
				if (inp != null)
				{
					Logger.LogInfo("Validate settings for container: " + inp.ContainerName + ". " +
						$"Result: {azResult.AzureCredentialsModelValidationEnum}");
				}
			}
		}
	}
}
