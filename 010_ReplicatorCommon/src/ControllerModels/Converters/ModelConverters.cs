/*
 * Maps data-layer entities, exceptions and result objects into the API models that controllers
 * return. Each entity overload builds absolute links with the calling controller's UrlHelper and
 * the current request scheme, so the controller must have a live request context. Enum-typed
 * entity fields are turned into their names with ToString. The error overloads take the HTTP-style
 * code from the caller rather than working it out. Several overloads are virtual, so a
 * cloud-specific converter can derive from this class and replace them.
 */
using Common.Models;
using DataAccessLayer.Entities;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.Exceptions;
using System;

namespace ReplicatorCommon.ControllerModels.Converters
{
    public class ModelConverters
    {
        /// <summary>
        /// Reads item.Snapshot.Id, so Snapshot must be non-null. SnapshotUrl points at the Get
        /// action of the Snapshots controller for that id, built with the same scheme as the
        /// incoming request.
        /// </summary>
        public ReplicationItemModel Convert(Controller controller, ReplicationItem item)
        {
            return new ReplicationItemModel()
            {
                Id = item.Id,
                Path = item.Path,
                Size = item.Size,
                Location = item.Location.ToString(),
                SnapshotId = item.Snapshot.Id,
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = item.Snapshot.Id }, controller.Request.Scheme)
            };
        }

        /// <summary>
        /// Both Url and SnapshotUrl are absolute links; UploadSnapshot must be non-null or reading
        /// its Id throws NullReferenceException.
        /// </summary>
        public UploadModel Convert(Controller controller, UploadJob upload)
        {
            return new UploadModel()
            {
                Id = upload.Id,
                Name = upload.Name,
                Status = upload.Status.ToString(),
                ErrorMessage = upload.ErrorMessage,
                Progress = upload.Progress,
                Url = controller.Url.Action("GetUpload", "UploadJobs", new { id = upload.Id }, controller.Request.Scheme),
                SnapshotId = upload.UploadSnapshot.Id,
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = upload.UploadSnapshot.Id }, controller.Request.Scheme)
            };
        }

        /// <summary>
        /// ItemsCount reads ReplicationItems.Count, so the collection must be non-null. Url and
        /// ItemsUrl target two different Snapshots actions for the same id.
        /// </summary>
        public SnapshotModel Convert(Controller controller, Snapshot snapshot)
        {
            return new SnapshotModel()
            {
                Id = snapshot.Id,
                Url = controller.Url.Action("Get", "Snapshots", new { id = snapshot.Id }, controller.Request.Scheme),
                ItemsUrl = controller.Url.Action("GetSnapshotItems", "Snapshots", new { id = snapshot.Id }, controller.Request.Scheme),
                Name = snapshot.Name,
                Created = snapshot.CreationDate,
                Status = snapshot.SnapshotStatus.ToString(),
                Location = snapshot.SnapshotLocation.ToString(),
                ItemsCount = snapshot.ReplicationItems.Count
            };
        }

        /// <summary>
        /// ErrorType is the runtime type's short name, for example "DeleteSnapshotException".
        /// InterferringJobs is copied as is and is null when the exception came from the
        /// two-argument constructor.
        /// </summary>
        public DeleteSnapshotErrorModel Convert(DeleteSnapshotException exception, int errorCode)
        {
            return new DeleteSnapshotErrorModel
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
            return new DeleteUploadErrorModel
            {
                Error = exception.Message,
                ErrorType = exception.GetType().Name,
                ErrorCode = errorCode,
                JobId = exception.JobId,
                InterferringJobs = exception.InterferingJobs
            };
        }

        /// <summary>
        /// Progress is wrapped in its own DownloadProgressModel rather than set as a plain number;
        /// being virtual, a derived converter can fill in more of it.
        /// </summary>
        public virtual DownloadModel Convert(Controller controller, DownloadJob download)
        {
            return new DownloadModel()
            {
                Id = download.Id,
                Name = download.Name,
                Status = download.Status.ToString(),
                ErrorMessage = download.ErrorMessage,
                Progress = new DownloadProgressModel { Progress = download.Progress },
                SnapshotId = download.DownloadSnapshot.Id,
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = download.DownloadSnapshot.Id }, controller.Request.Scheme),
            };
        }

        /// <summary>
        /// Generic fallback for any exception: only message, short type name and the given code are
        /// sent, with no stack trace.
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

        /// <summary>
        /// Returns a new empty base model without reading result; a derived converter overrides
        /// this to expose the details.
        /// </summary>
        public virtual ValidationResultModelBase Convert(CredentialsModelValidationResult result)
        {
            return new ValidationResultModelBase();
        }

        /// <summary>
        /// ProcessedCode is the numeric value of the enum member and ProcessedCodeStr its name, so
        /// clients get both forms.
        /// </summary>
        public virtual ProcessOperationResultModelBase Convert(ProcessOperationModelResult result)
        {
            return new ProcessOperationResultModelBase()
            {
                ProcessedCode = (int)result.ProcessOperationModelResultEnum,
                ProcessedCodeStr = result.ProcessOperationModelResultEnum.ToString()
            };
        }
    }
}
