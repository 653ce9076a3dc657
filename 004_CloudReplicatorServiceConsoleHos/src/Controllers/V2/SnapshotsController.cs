/*
 * Serves the versioned REST endpoints under api/v2/{replicatorName} for reading snapshots and
 * their items and for deleting a snapshot, using the named replicator's ReplicationManager. Each
 * action resolves the replicator, gets its ModelConverters before the existence check, and
 * converts manager results into response models inside the try. Exceptions become a
 * RequestErrorModel with a code from CloudReplicatorValidationAndErrorCodes and are returned as
 * 400. Only DeleteSnapshot logs the incoming request.
 */
using Common;
using Common.Interfaces;
using Common.Models;
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon;
using ReplicatorCommon.ControllerModels.Converters;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using CloudReplicatorServiceConsoleHost.Helpers;

namespace CloudReplicatorServiceConsoleHost.Controllers.V2
{
    /// <summary>
    /// Resolves the replicator again on every request, so the controller keeps no per-replicator
    /// state between calls.
    /// </summary>
    public class SnapshotsController :
        Controller
    {
        public SnapshotsController(
            ICloudReplicatorResolver resolver,
            ILog log)
        {
            CloudReplicationResolver = resolver;
            Logger = log;
        }

        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        public ILog Logger { get; set; }

        /// <summary>
        /// Both bounds are required. If either is missing, the request fails with
        /// GettingSnapshotsError, not with a separate interval code.
        /// </summary>
        [Route("api/v2/{replicatorName}/snapshots/")]
        [HttpGet]
        public IActionResult Get(string replicatorName, int? startInterval, int? stopInterval)
        {
            ModelConverters converters = null;

            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                // For example, startInterval=1 with stopInterval=10 returns the converted
                // snapshots in that range, while startInterval=1 alone goes to the error below.
                if (startInterval.HasValue && stopInterval.HasValue)
                {
                    // ToList forces each conversion inside the try, so a failure there is still
                    // caught and reported.
                    var snapshots =
                        cloudReplicator.ReplicationManager.GetSnapshots(startInterval.Value, stopInterval.Value)
                            .Select(s => converters.Convert(this, s)).ToList();
                    return Ok(snapshots);
                }

                var intervalError = converters.Convert(new Exception("startInterval and stopInterval must be specified"), (int) CloudReplicatorValidationAndErrorCodes.GettingSnapshotsError);
                return BadRequest(intervalError);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GettingSnapshotsError);

                return BadRequest(error);
            }
        }

        /// <summary>
        /// Overloads the interval lookup. The {id:int} route constraint chooses this version when
        /// an integer segment follows snapshots/.
        /// </summary>
        [HttpGet("api/v2/{replicatorName}/snapshots/{id:int}")]
        public IActionResult Get(string replicatorName, int id)
        {
            ModelConverters converters = null;
            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                var snapshot = cloudReplicator.ReplicationManager.GetSnapshot(id);
                // A null result is turned into SnapshotNotFoundException so that it gets the
                // SnapshopNotFound code instead of the general snapshot error.
                if (snapshot == null)
                {
                    throw new SnapshotNotFoundException(id,
                        $"Snapshot with id {id} was not found within {replicatorName}");
                }
                var snapshotModel = converters.Convert(this, snapshot);

                return Ok(snapshotModel);
            }
            catch (SnapshotNotFoundException snfe)
            {
                var error = converters?.Convert(snfe, (int) CloudReplicatorValidationAndErrorCodes.SnapshopNotFound);
                return BadRequest(error);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GettingSnapshotsError);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// The file path is one route segment, so a path that contains slashes reaches this action
        /// only if the client sends them encoded.
        /// </summary>
        [HttpGet("api/v2/{replicatorName}/snapshots/getByFilePath/{filePath}")]
        public IActionResult GetSnapshotByFilePath(string replicatorName, string filePath)
        {
            ModelConverters converters = null;
            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                // No null check here. A missing item is left to the converter or the manager, and
                // ends up as GetSnapshotsError.
                // The server leaves an encoded '/' (%2F) encoded in the route value, so it is decoded here.
                var snapshot = cloudReplicator.ReplicationManager.GetSnapshotByItemPath(Uri.UnescapeDataString(filePath));
                // Converted inside the try, so a conversion failure is reported as
                // GettingSnapshotsError.
                var snapshotModel = converters.Convert(this, snapshot);
                return Ok(snapshotModel);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GettingSnapshotsError);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Unlike the file-path lookup, the name is passed on as bound, with no extra unescaping.
        /// </summary>
        [HttpGet("api/v2/{replicatorName}/snapshots/getByFileName/{fileName}")]
        public IActionResult GetSnapshotByFileName(string replicatorName, string fileName)
        {
            ModelConverters converters = null;

            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                // As with the file-path lookup, the result is not checked for null before
                // conversion. A missing item ends in the general catch.
                var snapshot = cloudReplicator.ReplicationManager.GetSnapshotByItemName(fileName);
                var snapshotModel = converters.Convert(this, snapshot);

                return Ok(snapshotModel);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GettingSnapshotsError);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Returns the replication items of one snapshot, each converted on its own.
        /// </summary>
        [HttpGet("api/v2/{replicatorName}/snapshots/{id:int}/items")]
        public IActionResult GetSnapshotItems(string replicatorName, int id)
        {
            ModelConverters converters = null;
            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);

                int parsedSnapshotId;
                // Reads the raw route value again instead of using the bound id parameter, and
                // answers IncorrectSnapshotId if it does not parse.
                if (!int.TryParse(RouteData.Values["id"].ToString(), out parsedSnapshotId)) 
                {
                    var formatError = converters.Convert(new Exception("Incorrect snapshot id format"), (int) CloudReplicatorValidationAndErrorCodes.IncorrectSnapshotId);
                    return BadRequest(formatError);
                }

                var snapshot = cloudReplicator.ReplicationManager.GetSnapshot(parsedSnapshotId);

                if (snapshot == null)
                {
                    // No separate catch exists for this exception here, so a missing snapshot is
                    // reported as GetSnapshotItemsError, not SnapshopNotFound.
                    throw new SnapshotNotFoundException(parsedSnapshotId,
                        $"Snapshot with id  {parsedSnapshotId} was not found within {replicatorName}");
                }

                // ToList forces each conversion inside the try, so a failure on any item is caught
                // and reported.
                var items =
                    snapshot.ReplicationItems.Select(i => converters.Convert(this, i)).ToList();
                return Ok(items);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.GetSnapshotItemsError);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Deletes a snapshot after the manager checks its jobs. The request is logged first.
        /// </summary>
        [HttpDelete("api/v2/{replicatorName}/snapshots/{id:int}")]
        public IActionResult DeleteSnapshot(string replicatorName, int id)
        {
            ModelConverters converters = null;
            try
            {
                ControllersHelper.LogRequestInformation(Logger, HttpContext.Request);
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                converters = ControllersHelper.GetModelConverter(cloudReplicator);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(cloudReplicator, replicatorName);
                cloudReplicator.ReplicationManager.DeleteSnapshotWithJobCheck(id);
            }
            catch (DeleteSnapshotException ex)
            {
                // DeleteSnapshotException and every other exception both map to
                // DeleteSnapshotError, so callers cannot tell the two apart by code.
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.DeleteSnapshotError);
                return BadRequest(error);
            }
            catch (Exception ex)
            {
                var error = converters?.Convert(ex, (int) CloudReplicatorValidationAndErrorCodes.DeleteSnapshotError);
                return BadRequest(error);
            }

            // Reached only when the delete did not throw. It returns 200 with a
            // ProcessOperationModelResult holding the Ok code.
            return Ok(converters?.Convert(new ProcessOperationModelResult(CloudReplicatorValidationAndErrorCodes.Ok)));
        }
    }
}
