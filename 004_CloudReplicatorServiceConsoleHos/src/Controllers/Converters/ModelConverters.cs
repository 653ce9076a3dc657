/*
 * Maps data-layer entities and delete or request exceptions to API response models. Entity
 * overloads take the calling controller so they can build absolute links with its Url helper and
 * its request scheme. Exception overloads take an error code chosen by the caller. Navigation
 * properties such as Snapshot, UploadSnapshot and ReplicationItems are dereferenced without
 * checks, so they must be loaded before conversion.
 */
using System;
using DataAccessLayer.Entities;
using ReplicatorCommon.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Common.Models;

namespace CloudReplicatorServiceConsoleHost.Controllers.Converters
{
    public class ModelConverters
    {
        public ReplicationItemModel Convert(Controller controller, ReplicationItem item)
        {
            // Removing the suffix turns "SnapshotsController" into the route name "Snapshots".
            // Passing a protocol makes Url.Action return an absolute URL, or null when no route
            // matches.
            return new ReplicationItemModel()
            {
                Id = item.Id,
                Path = item.Path,
                Size = item.Size,
                Location = item.Location.ToString(),
                SnapshotId = item.Snapshot.Id,
                SnapshotUrl = controller.Url.Action(nameof(Controllers.V2.SnapshotsController.Get), nameof(Controllers.V2.SnapshotsController).Replace("Controller", ""), new { id = item.Snapshot.Id }, protocol: controller.Request.Scheme)
            };
        }

        public UploadModel Convert(Controller controller, UploadJob upload)
        {
            return new UploadModel()
            {
                Id = upload.Id,
                Name = upload.Name,
                Status = upload.Status.ToString(),
                ErrorMessage = upload.ErrorMessage,
                Progress = upload.Progress,
                Url = controller.Url.Action("GetUpload", "AWSUploadJobs", new { uploadId = upload.Id }, protocol: controller.Request.Scheme),
                SnapshotId = upload.UploadSnapshot.Id,
                SnapshotUrl = controller.Url.Action(nameof(Controllers.V2.SnapshotsController.Get), nameof(Controllers.V2.SnapshotsController).Replace("Controller", ""), new { id = upload.UploadSnapshot.Id }, protocol: controller.Request.Scheme),
            };
        }

        public SnapshotModel Convert(Controller controller, Snapshot snapshot)
        {
            // Builds two absolute links for the same snapshot id: one to Get and one to
            // GetSnapshotItems.
            return new SnapshotModel()
            {
                Id = snapshot.Id,
                Url = controller.Url.Action(nameof(Controllers.V2.SnapshotsController.Get), nameof(Controllers.V2.SnapshotsController).Replace("Controller", ""), new { id = snapshot.Id }, protocol: controller.Request.Scheme),
                ItemsUrl = controller.Url.Action(nameof(Controllers.V2.SnapshotsController.GetSnapshotItems), nameof(Controllers.V2.SnapshotsController).Replace("Controller", ""), new { id = snapshot.Id }, protocol: controller.Request.Scheme),
                Name = snapshot.Name,
                Created = snapshot.CreationDate,
                Status = snapshot.SnapshotStatus.ToString(),
                Location = snapshot.SnapshotLocation.ToString(),
                ItemsCount = snapshot.ReplicationItems.Count
            };
        }

        public DeleteSnapshotErrorModel Convert(DeleteSnapshotException exception, int errorCode)
        {
            return new DeleteSnapshotErrorModel()
            {
                Error = exception.Message,
                ErrorType = exception.GetType().Name,
                ErrorCode = errorCode,
                SnapshotId = exception.SnapshotId,
                InterferringJobs = exception.InterferingJobs
            };
        }

        public DeleteUploadErrorModel Convert(DeleteUploadJobException exception, int errorCode)
        {
            return new DeleteUploadErrorModel()
            {
                Error = exception.Message,
                ErrorType = exception.GetType().Name,
                ErrorCode = errorCode,
                JobId = exception.JobId,
                InterferringJobs = exception.InterferingJobs
            };
        }

        public DownloadModel Convert(Controller controller, DownloadJob download)
        {
            return new DownloadModel()
            {
                Id = download.Id,
                Name = download.Name,
                Status = download.Status.ToString(),
                ErrorMessage = download.ErrorMessage,
                Progress = new DownloadProgressModel() { Progress = download.Progress },
                SnapshotId = download.DownloadSnapshot.Id,
                SnapshotUrl = controller.Url.Action(nameof(Controllers.V2.SnapshotsController.Get), nameof(Controllers.V2.SnapshotsController).Replace("Controller", ""), new { id = download.DownloadSnapshot.Id }, protocol: controller.Request.Scheme),
            };
        }

        /// <summary>
        /// Overloads are chosen at compile time, so a delete exception held in a variable typed as
        /// Exception is converted here, without its job details.
        /// </summary>
        public RequestErrorModel Convert(Exception exception, int errorCode)
        {
            return new RequestErrorModel()
            {
                Error = exception.Message,
                ErrorType = exception.GetType().Name,
                ErrorCode = errorCode
            };
        }
    }
}
