/*
 * Serves the versioned REST endpoints under api/v2/{replicatorName} that list, read, queue and
 * delete download jobs and register recovery items, passing each request to the named replicator's
 * ReplicationManager. Every action follows the same order: resolve the replicator by name, get its
 * ModelConverters, check that it exists, call the manager, then convert the result into a response
 * model. Each action catches its own exceptions and turns them, with the same converters, into a
 * RequestErrorModel that carries a code from CloudReplicatorValidationAndErrorCodes. Most errors
 * go back as 400 and one goes back as 404. The converters are fetched before the existence check,
 * so the check's own exception can still be converted. A failure before that point leaves
 * converters null, and the error body is then null.
 */
using Common;
using Common.Models;
using DataAccessLayer.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CloudReplicatorServiceConsoleHost.Helpers;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using CloudReplicatorServiceConsoleHost.Binders;
using Common.Interfaces;
using ReplicatorCommon.ControllerModels.Converters;

namespace CloudReplicatorServiceConsoleHost.Controllers.V2
{
    /// <summary>
    /// Resolves the replicator again on every request, so the controller keeps no per-replicator
    /// state between calls.
    /// </summary>
    public class DownloadJobController :
        Controller
    {
        /// <summary>
        /// Both dependencies come through the constructor. The logger is used only by the actions
        /// that change state (the POSTs and the DELETE), which log the incoming request before
        /// doing any work.
        /// </summary>
        public DownloadJobController(
            ICloudReplicatorResolver resolver,
            ILog logger)
        {
            CloudReplicationResolver = resolver;
            Logger = logger;
        }

        /// <summary>
        /// Looks up a replicator by its route name. Every action calls GetServiceByName on it
        /// first.
        /// </summary>
        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        public ILog Logger { get; set; }

        /// <summary>
        /// Both interval bounds are optional in the signature but required by the logic. If either
        /// one is missing, the request fails with IncorrectInterval instead of returning every job.
        /// </summary>
        [Route("api/v2/{replicatorName}/downloads")]
        [HttpGet]
        public IActionResult GetDownloads(string replicatorName, int? startInterval, int? stopInterval)
        {
            ModelConverters converters = null;

            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                // Runs before the existence check so that, if
                // CheckReplicatorAndThrowErrorIfNotExist throws, the catch below has converters to
                // build the error.
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                IEnumerable<DownloadModel> downloadsToReturn = new List<DownloadModel>();
                // Both bounds must be present. For example, startInterval=5 with no stopInterval
                // skips this branch and returns the IncorrectInterval error below.
                if (startInterval.HasValue && stopInterval.HasValue)
                {
                    var downloadJobs = cloudReplicator.ReplicationManager.GetDownloadJobs(startInterval.Value, stopInterval.Value);
                    downloadsToReturn = ControllersHelper
                        .GetDownloadModels<List<DownloadModel>>(
                            this,
                            (cloudReplicator).GetType(),
                            downloadJobs,
                            converters);
                    return Ok(downloadsToReturn);
                }

                // A plain Exception is wrapped here only to carry the message. Its code is set
                // explicitly, so it is not reported as GetDownloadsError.
                var intervalError = converters.Convert(new Exception("startInterval and stopInterval must be specified"), (int) CloudReplicatorValidationAndErrorCodes.IncorrectInterval);
                return BadRequest(intervalError);
            }
            catch (Exception ex)
            {
                // The null-conditional covers a failure in the resolver or in GetModelConverter,
                // before converters is assigned. In that case BadRequest gets a null body.
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GetDownloadsError);

                return BadRequest(error);
            }
        }

        /// <summary>
        /// Returns every download job linked to one snapshot. The {id:int} constraint means a
        /// non-numeric id does not match this route at all.
        /// </summary>
        [HttpGet("api/v2/{replicatorName}/downloads/getDownloadsBySnapshot/{id:int}")]
        public IActionResult GetDownloadsBySnapshot(string replicatorName, int id)
        {
            ModelConverters converters = null;
            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                var downloadJobs = cloudReplicator.ReplicationManager.GetDownloadJobsBySnapshotId(id);
                // A null or empty result is treated as an error, not returned as an empty list.
                // The throw is caught below and reported with GetDownloadsError.
                if (downloadJobs == null || !downloadJobs.Any())
                {
                    throw new Exception($"Download jobs by snapshot with id {id} were not found in {replicatorName}");
                }
                // Each job is converted on its own, and ToList forces this inside the try, so a
                // conversion failure is still turned into a 400.
                var downloadsToReturn = downloadJobs
                    .Select((download) => converters?.Convert(this, download))
                    .ToList();

                return Ok(downloadsToReturn);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GetDownloadsError);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Unlike the other actions, only the lookup sits inside the try. The conversion below runs
        /// outside it.
        /// </summary>
        [HttpGet("api/v2/{replicatorName}/downloads/{id:int}")]
        public IActionResult GetDownload(string replicatorName, int id)
        {
            DownloadJob download = null;
            ModelConverters converters = null;

            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                // The result is not checked for null here. Whatever GetDownloadJob returns is
                // handed straight to the converter.
                download = cloudReplicator.ReplicationManager.GetDownloadJob(id);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GetDownloadsError);
                return BadRequest(error);
            }

            // An exception thrown by the conversion is not caught by this method, so it does not
            // become a RequestErrorModel.
            var downloadModel = converters?.Convert(this, download);

            return Ok(downloadModel);
        }

        /// <summary>
        /// Queues a download for a whole snapshot. The credentials come from the request through
        /// AuthModelBinder, and the snapshot id comes from the JSON body.
        /// </summary>
        [Route("api/v2/{replicatorName}/downloads")]
        [HttpPost]
        public IActionResult AddItemsForDownload(
            string replicatorName,
            [ModelBinder(BinderType = typeof(AuthModelBinder))]AuthModelBase credentials,
            [FromBody]DownloadSnapshotModel snapshot)
        {
            ModelConverters converters = null;

            try
            {
                // The request is logged before the replicator is resolved, so it is recorded even
                // when the replicator name is wrong.
                ControllersHelper.LogRequestInformation(Logger,HttpContext.Request);
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                // If the body is missing, snapshot is null. Reading SnapshotId then throws, and
                // the general catch reports it as DownloadError.
                var downloadJob = cloudReplicator.ReplicationManager.AddDownloadRequest(credentials, snapshot.SnapshotId);
                var downloadModel = ControllersHelper.GetDownloadModel<DownloadModel>(
                    this,
                    (cloudReplicator).GetType(),
                    downloadJob,
                    converters);
                // Returns 201 with a location that points to GetDownload for the new job's id, and
                // the converted model as the body.
                return CreatedAtAction(nameof(GetDownload), new { id = downloadJob.Id }, downloadModel);
            }
            catch (SnapshotNotFoundException snfe)
            {
                // The catch clauses run from specific to general. AggregateException and Exception
                // come last, so the typed cases get their own codes first.
                var error = converters?.Convert(snfe, (int) CloudReplicatorValidationAndErrorCodes.SnapshopNotFound);
                return BadRequest(error);
            }
            catch (NoInternetConnectionException ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                return BadRequest(error);
            }
            catch (CredentialsValidationException ex)
            {
                // Credential failures carry their own code in ValidationResult.Code instead of a
                // fixed enum value.
                var error = converters?.Convert(ex, ex.ValidationResult.Code);
                return BadRequest(error);
            }
            catch (DownloadJobAlreadyRunningAndCannotBeAddedException ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.DownloadJobAlreadyRunning);
                return BadRequest(error);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel error = null;
                // Some failures arrive wrapped in an AggregateException. If the inner exception
                // (the first one it holds) is a CredentialsValidationException, its own code is
                // reported. Any other inner exception falls back to ValidationFailed.
                var credentialsValidationException = ex.InnerException as CredentialsValidationException;
                if (credentialsValidationException != null)
                {
                    error = converters?.Convert(credentialsValidationException, credentialsValidationException.ValidationResult.Code);
                    return BadRequest(error);
                }
                error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.ValidationFailed);
                return BadRequest(error);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.DownloadError);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Same action name as the snapshot download above but a different route. It queues a
        /// recovery download from a list of item paths in the body.
        /// </summary>
        [Route("api/v2/{replicatorName}/recovery/downloads")]
        [HttpPost]
        public IActionResult AddItemsForDownload(
            string replicatorName,
            [ModelBinder(BinderType = typeof(AuthModelBinder))]AuthModelBase credentials,
            [FromBody]List<string> items)
        {
            ModelConverters converters = null;

            try
            {
                ControllersHelper.LogRequestInformation(Logger, HttpContext.Request);
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);

                // Checks every path before queuing anything. The first path that already exists
                // throws, so nothing from the request is queued. If the body list is null, the
                // loop throws and the error is reported as DownloadError.
                foreach (var pathToCheck in items)
                {
                    if (!cloudReplicator.ReplicationManager.CheckIfPathDoesNotExist(pathToCheck))
                    {
                        throw new ReplicationItemAlreadyExistsException(pathToCheck, $"Item: {pathToCheck} already exists in the database");
                    }
                }
                // Validation parameters are taken from the replicator itself, not from the
                // request.
                var validationParams = ControllersHelper.GetValidationParamsForRecoveryDownload(cloudReplicator);
                var downloadJob = cloudReplicator.ReplicationManager.AddDownloadRequestForRecovery(
                    credentials,
                    validationParams,
                    items);
                var downloadModel = ControllersHelper.GetDownloadModel<DownloadModel>(
                    this,
                    (cloudReplicator).GetType(),
                    downloadJob,
                    converters);
                // Same 201 response as the snapshot download: the location points to GetDownload
                // with the new job's id.
                return CreatedAtAction(nameof(GetDownload), new {id = downloadJob.Id},downloadModel);
            }
            catch (NoInternetConnectionException ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                return BadRequest(error);
            }
            catch (CredentialsValidationException ex)
            {
                var error = converters?.Convert(ex, ex.ValidationResult.Code);
                return BadRequest(error);
            }
            catch (ReplicationItemAlreadyExistsException ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.ReplicationItemAlreadyExists);
                return BadRequest(error);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel error = null;
                var credentialsValidationException = ex.InnerException as CredentialsValidationException;
                if (credentialsValidationException != null)
                {
                    error = converters?.Convert(credentialsValidationException, credentialsValidationException.ValidationResult.Code);
                    return BadRequest(error);
                }
                error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.ValidationFailed);
                return BadRequest(error);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.DownloadError);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Registers items for recovery by creating a snapshot for offline upload instead of a
        /// download job. It returns 200 with the snapshot model, not 201.
        /// </summary>
        [Route("api/v2/{replicatorName}/recovery/withoutdownloads")]
        [HttpPost]
        public IActionResult AddItemsForRecovery(
            string replicatorName,
            [ModelBinder(BinderType = typeof(AuthModelBinder))]
            AuthModelBase credentials,
            [FromBody]
            List<string> items)
        {
            ModelConverters converters = null;

            try
            {
                ControllersHelper.LogRequestInformation(Logger, HttpContext.Request);
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);

                // Runs before the existence check in this action, so a failure here is caught by
                // the general handler and reported as ValidationFailed.
                var validationParams = ControllersHelper.GetValidationParamsForRecoveryDownload(cloudReplicator);

                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);

                foreach (var pathToCheck in items)
                {
                    if (!cloudReplicator.ReplicationManager.CheckIfPathDoesNotExist(pathToCheck))
                    {
                        throw new ReplicationItemAlreadyExistsException(pathToCheck, $"Item: {pathToCheck} already exists in the database");
                    }
                }
                // Runs only after every path has passed the existence check in the loop above.
                var snapshot = cloudReplicator.ReplicationManager.AddSnapshotForOfflineUpload(credentials, validationParams, 
                    items);
                var snapshotModel = converters.Convert(this, snapshot);
                return Ok(snapshotModel);
            }
            catch (NoInternetConnectionException ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                return BadRequest(error);
            }
            catch (FileNotFoundException ex)
            {
                // A missing file in this action is reported with its own code,
                // RecoverySnapshotError.
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.RecoverySnapshotError);
                return BadRequest(error);
            }
            catch (CredentialsValidationException ex)
            {
                var error = converters?.Convert(ex, ex.ValidationResult.Code);
                return BadRequest(error);
            }
            catch (ReplicationItemAlreadyExistsException ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.ReplicationItemAlreadyExists);
                return BadRequest(error);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel error = null;
                var credentialsValidationException = ex.InnerException as CredentialsValidationException;
                if (credentialsValidationException != null)
                {
                    error = converters?.Convert(credentialsValidationException, credentialsValidationException.ValidationResult.Code);
                    return BadRequest(error);
                }
                error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.ValidationFailed);
                return BadRequest(error);
            }
            catch (Exception ex)
            {
                // Unlike the two download actions, an unexpected error here is reported as
                // ValidationFailed, not DownloadError.
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.ValidationFailed);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Deletes a download job by id. The success response is built after the try, so it is
        /// reached only when no exception was caught.
        /// </summary>
        [Route("api/v2/{replicatorName}/downloads/{id:int}")]
        [HttpDelete]
        public IActionResult DeleteDownloadJob(
            string replicatorName,
            int id)
        {
            ModelConverters converters = null;
            try
            {
                ControllersHelper.LogRequestInformation(Logger, HttpContext.Request);
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                cloudReplicator.ReplicationManager.DeleteDownload(id);
            }
            catch (WrongJobTypeException ex)
            {
                // This is the only case in the controller that answers 404 instead of 400.
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.DeleteDownloadJobError);
                return NotFound(error);
            }
            catch (NoInternetConnectionException ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                return BadRequest(error);
            }
            catch (CredentialsValidationException ex)
            {
                var error = converters?.Convert(ex, ex.ValidationResult.Code);
                return BadRequest(error);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel error = null;
                var credentialsValidationException = ex.InnerException as CredentialsValidationException;
                if (credentialsValidationException != null)
                {
                    error = converters?.Convert(credentialsValidationException, credentialsValidationException.ValidationResult.Code);
                    return BadRequest(error);
                }
                error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.ValidationFailed);
                return BadRequest(error);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.DeleteDownloadJobError);
                return BadRequest(error);
            }
            // Success returns 200 with a ProcessOperationModelResult holding the Ok code,
            // converted the same way as the errors.
            return Ok(converters?.Convert(new ProcessOperationModelResult(CloudReplicatorValidationAndErrorCodes.Ok)));
        }
    }
}
