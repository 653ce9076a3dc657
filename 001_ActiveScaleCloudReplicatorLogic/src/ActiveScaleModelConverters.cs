/*
 * Turns ActiveScale download jobs and credential validation results into the web models the
 * controllers return. Both overrides receive base types and narrow them. The download converter
 * checks the type and throws ArgumentException on a mismatch, while the validation converter casts
 * directly, so a wrong result type surfaces as InvalidCastException.
 */
using System;
using Common.Models;
using Common.Models.ActiveScale;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.ActiveScale;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.ControllerModels.Converters;

namespace ActiveScaleCloudReplicatorLogic
{
    /// <summary>
    /// Maps ActiveScale download jobs and credential validation results to web models.
    /// </summary>
    public class ActiveScaleModelConverters : ModelConverters
    {
        public override DownloadModel Convert(Controller controller, DownloadJob download)
        {
            // The type pattern also fails for null, so a null job throws ArgumentException too,
            // with an empty actual type name from download?.GetType().
            if (!(download is ActiveScaleDownloadJob activeScaleDownloadJob))
            {
                throw new ArgumentException("Expected type of download job id " + typeof(ActiveScaleDownloadJob).Name + ". But actual is " + download?.GetType().Name);
            }

            // DownloadSnapshot must be set, because its Id feeds both SnapshotId and the snapshot
            // link. Both links are absolute and use the incoming request's scheme, so they match
            // the http or https of the call.
            return new DownloadModel
            {
                Id = activeScaleDownloadJob.Id,
                Name = activeScaleDownloadJob.Name,
                Status = activeScaleDownloadJob.Status.ToString(),
                ErrorMessage = activeScaleDownloadJob.ErrorMessage,
                Progress = new DownloadProgressModel
                {
                    Progress = activeScaleDownloadJob.Progress,
                    DownloadProgressState = activeScaleDownloadJob.ActiveScaleDownloadProgressState.ToString(),
                },
                SnapshotId = activeScaleDownloadJob.DownloadSnapshot.Id,
                Url = controller.Url.Action("GetDownload", "DownloadJob", new { id = download.Id }, controller.Request.Scheme),
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = activeScaleDownloadJob.DownloadSnapshot.Id }, controller.Request.Scheme),
            };
        }

        /// <summary>
        /// ValidationCode is the numeric result code and ValidationCodeStr its name.
        /// </summary>
        public override ValidationResultModelBase Convert(CredentialsModelValidationResult result)
        {
            var activeScaleResult = (ActiveScaleCredentialsModelValidationResult)result;

            return new ActiveScaleValidationResultModel
            {
                ValidationCode = (int)activeScaleResult.S3CredentialsModelValidationEnum,
                ValidationCodeStr = activeScaleResult.S3CredentialsModelValidationEnum.ToString(),
            };
        }
    }
}
