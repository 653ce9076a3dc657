/*
 * Serves the v2 endpoints that list, read, create and delete the upload jobs of the replicator
 * named in the route. Each action resolves the replicator through the injected resolver, takes its
 * ModelConverters from ControllersHelper, checks that the replicator exists, and then calls its
 * ReplicationManager. Results and errors both go through that converter, with error codes from
 * CloudReplicatorValidationAndErrorCodes. Failures mostly come back as 400. The converter is
 * fetched before anything else can fail and is only used with ?. in the handlers, so a failure
 * while resolving gives a 400 with a null error value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

using Common;
using Common.Interfaces;
using Common.Models;
using CloudReplicatorServiceConsoleHost.Binders;
using ReplicatorCommon.ControllerModels.Converters;
using DataAccessLayer.Entities;
using ReplicatorCommon.Interfaces;
using ReplicatorCommon;
using CloudReplicatorServiceConsoleHost.Filters;
using CloudReplicatorServiceConsoleHost.Helpers;
using ReplicatorCommon.Exceptions;

namespace CloudReplicatorServiceConsoleHost.Controllers.V2
{
	/// <summary>
	/// Upload jobs controller.
	/// </summary>
	public class UploadJobsController : Controller
	{
		/// <summary>
		/// Reference to cloud replicator resolver.
		/// </summary>
		public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

		/// <summary>
		/// Injected logger. Only the create and delete actions use it, to record the incoming
		/// request.
		/// </summary>
		ILog Logger { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UploadJobsController"/> class.
		/// </summary>
		/// <param name="resolver">Resolver.</param>
		/// <param name="logger">Logger.</param>
		public UploadJobsController(ICloudReplicatorResolver resolver, ILog logger)
		{
			CloudReplicationResolver = resolver;
			Logger = logger;
		}

		/// <summary>
		/// Gets the uploads.
		/// </summary>
		/// <param name="startInterval">Start interval</param>
		/// <param name="stopInterval">Stop interval</param>
		/// <param name="replicatorName">Replicator name</param>
		/// <returns>The uploads.</returns>
		[Route("api/v2/{replicatorName}/uploads"), HttpGet]
		public IActionResult GetUploads(string replicatorName, int? startInterval, int? stopInterval)
		{
			// Declared outside the try so the catch can use whatever converter was obtained. It
			// stays null if resolving the replicator throws first.
			ModelConverters converters = null;

			try
			{
				var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
				// Taking the converter before the existence check lets the catch format the error
				// that check throws, as long as this call itself succeeds.
				converters = ControllersHelper.GetModelConverter(rep);
				ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);

				// Both bounds are required. If either one is missing, the request is rejected with
				// IncorrectInterval instead of listing every job. The values go to GetUploadJobs
				// unchanged, with no check on their order.
				if (startInterval != null && stopInterval != null)
				{
					var jos = rep.ReplicationManager.GetUploadJobs(startInterval.Value, stopInterval.Value);
					// Each job is converted with this controller, so the converter can build links
					// from the current request. ToList forces the conversion inside the try, so a
					// failing conversion is reported as GettingUploadsError.
					var models = jos
							.Select(u => converters.Convert(this, u))
							.ToList();

					return Ok(models);
				}
				else
				{
					var error = converters.Convert(new Exception("startInterval and stopInterval must be specified"), (int)CloudReplicatorValidationAndErrorCodes.IncorrectInterval);
					return BadRequest(error);
				}
			}
			catch (Exception e)
			{
				// If resolving failed before converters was set, the response is a 400 whose value
				// is null.
				var error = converters?.Convert(e, (int)CloudReplicatorValidationAndErrorCodes.GettingUploadsError);
				return BadRequest(error);
			}
		}

		/// <summary>
		/// Gets the upload job.
		/// </summary>
		/// <returns>Upload job.</returns>
		/// <param name="id">Id.</param>
		/// <param name="replicatorName">Cloud replicator name</param>
		[HttpGet("api/v2/{replicatorName}/uploads/{id:int}")]
		public IActionResult GetUpload(string replicatorName, int id)
		{
			// up and converters are assigned inside the try and used after it. That code is
			// reached only when the try completes, because the catch returns.
			UploadJob up;
			ModelConverters converters = null;
			UploadModel upm;

			try
			{
				var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
				converters = ControllersHelper.GetModelConverter(rep);
				ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);

				up = rep.ReplicationManager.GetUploadJob(id);
			}
			catch (Exception e)
			{
				var error = converters?.Convert(e, (int)CloudReplicatorValidationAndErrorCodes.GettingUploadsError);
				return BadRequest(error);
			}

			// This conversion runs outside the try, so an exception here is not turned into a
			// GettingUploadsError response. Whatever GetUploadJob returned is passed to the
			// converter as is.
			upm = converters.Convert(this, up);

			return Ok(upm);
		}

		/// <summary>
		/// Adds the new upload.
		/// </summary>
		/// <returns>The upload.</returns>
		/// <param name="replicatorName">Replicator name.</param>
		/// <param name="credentials">Data storage credentials model.</param>
		/// <param name="items">Files list.</param>
		[ServiceFilter(typeof(DisableQueries))]
		[Route("api/v2/{replicatorName}/uploads"), HttpPost]
		public IActionResult AddItemsForUpload(
							string replicatorName,
							[ModelBinder(BinderType = typeof(AuthModelBinder))] AuthModelBase credentials,
							[FromBody] List<string> items)
		{
			// The credentials come from AuthModelBinder rather than the body, which carries only
			// the list of item strings.
			ModelConverters converters = null;

			try
			{
				ControllersHelper.LogRequestInformation(Logger, HttpContext.Request);

				var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
				converters = ControllersHelper.GetModelConverter(rep);
				ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);

				ValidationParamsBase pars = ControllersHelper.GetValidationParamsForJobCreation(rep);
				// The validation parameters ControllersHelper gives for this replicator are passed
				// to AddUploadRequest together with the credentials and the items.
				UploadJob up = rep.ReplicationManager.AddUploadRequest(credentials, pars, items);
				UploadModel upm = converters.Convert(this, up);

				// Responds 201 Created, with a location built from GetUpload and the new job's id,
				// and with the converted model as the body.
				return CreatedAtAction("GetUpload", new { id = up.Id }, upm);
			}
			catch (NoInternetConnectionException nice)
			{
				var error = converters?.Convert(nice, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
				return BadRequest(error);
			}
			catch (CredentialsValidationException cve)
			{
				// The more specific exceptions are caught first. A CredentialsValidationException
				// carries its own validation code, which is forwarded instead of a fixed code.
				var serverError = converters?.Convert(cve, cve.ValidationResult.Code);
				return BadRequest(serverError);
			}
			catch (ReplicationItemAlreadyExistsException ex)
			{
				var error = converters?.Convert(ex, (int)CloudReplicatorValidationAndErrorCodes.ReplicationItemAlreadyExists);
				return BadRequest(error);
			}
			catch (AggregateException ae)
			{
				RequestErrorModel error;
				// Only the aggregate's first inner exception is checked. A credentials failure
				// there keeps its own validation code, and any other aggregate becomes
				// UploadError.
				if (ae.InnerException is CredentialsValidationException cve)
				{
					error = converters?.Convert(cve, cve.ValidationResult.Code);
					return BadRequest(error);
				}

				error = converters?.Convert(ae, (int)CloudReplicatorValidationAndErrorCodes.UploadError);
				return BadRequest(error);
			}
			catch (Exception e)
			{
				var error = converters?.Convert(e, (int)CloudReplicatorValidationAndErrorCodes.UploadError);
				return BadRequest(error);
			}
		}

		/// <summary>
		/// Gets the upload job by snapshot.
		/// </summary>
		/// <returns>The upload by snapshot.</returns>
		/// <param name="id">Snapshot id.</param>
		/// <param name="replicatorName">Replicator name.</param>
		[HttpGet("api/v2/{replicatorName}/uploads/getUploadBySnapshot/{id:int}")]
		public IActionResult GetUploadBySnapshot(string replicatorName, int id)
		{
			ModelConverters converters = null;

			try
			{
				var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
				converters = ControllersHelper.GetModelConverter(rep);
				ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);

				var up = rep.ReplicationManager.GetUploadJobBySnapshotId(id);
				// A missing job is turned into an exception so it flows through the catch below.
				// The client then gets a 400 with GettingUploadsError, not a 404.
				if (up == null)
				{
					throw new Exception($"Upload job with snapshot id {id} was not found in {replicatorName}");
				}

				var upm = converters?.Convert(this, up);
				return Ok(upm);
			}
			catch (Exception e)
			{
				var error = converters?.Convert(e, (int)CloudReplicatorValidationAndErrorCodes.GettingUploadsError);
				return BadRequest(error);
			}
		}

		/// <summary>
		/// Deletes the upload job.
		/// </summary>
		/// <returns>Result is upload job successfully deleted.</returns>
		/// <param name="id">Id.</param>
		/// <param name="replicatorName">Replicator name.</param>
		[HttpDelete("api/v2/{replicatorName}/uploads/{id:int}")]
		public IActionResult DeleteUploadJob(string replicatorName, int id)
		{
			ModelConverters converters = null;

			try
			{
				ControllersHelper.LogRequestInformation(Logger, HttpContext.Request);

				var rep = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
				converters = ControllersHelper.GetModelConverter(rep);
				ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(rep, replicatorName);

				rep.ReplicationManager.DeleteUpload(id);

				// Success is also reported through the converter, as a ProcessOperationModelResult
				// carrying the Ok code.
				var result = converters?.Convert(new ProcessOperationModelResult(CloudReplicatorValidationAndErrorCodes.Ok));
				return Ok(result);
			}
			catch (NoInternetConnectionException nice)
			{
				var error = converters?.Convert(nice, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
				return BadRequest(error);
			}
			catch (DeleteUploadJobException due)
			{
				var error = converters?.Convert(due, (int)CloudReplicatorValidationAndErrorCodes.DeleteUploadJobError);
				return BadRequest(error);
			}
			catch (WrongJobTypeException wje)
			{
				var error = converters?.Convert(wje, (int)CloudReplicatorValidationAndErrorCodes.DeleteUploadJobError);
				// This is the only case answered with 404. It shares DeleteUploadJobError with the
				// other failures, so clients tell it apart by the status code.
				return NotFound(error);
			}
			catch (Exception e)
			{
				var error = converters?.Convert(e, (int)CloudReplicatorValidationAndErrorCodes.DeleteUploadJobError);
				return BadRequest(error);
			}
		}
	}
}
