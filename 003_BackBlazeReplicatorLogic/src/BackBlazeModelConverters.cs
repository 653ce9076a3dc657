/*
 * Converts BackBlaze download jobs into DownloadModel objects with API links, and BackBlaze
 * credential validation results into a plain ValidationResultModelBase. Both overrides take base
 * types and narrow them to the BackBlaze types, so they fail when another provider's object is
 * passed.
 */
using System;
using Common.Models;
using Common.Models.BackBlaze;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.BackBlaze;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.ControllerModels.Converters;

namespace BackBlazeReplicatorLogic
{
    /// <summary>
    /// Maps BackBlaze download jobs and credential validation results to web models.
    /// </summary>
    public class BackBlazeModelConverters : ModelConverters
    {
        /// <summary>
        /// Only a BackBlazeDownloadJob is accepted; its progress state is added to the model.
        /// </summary>
        public override DownloadModel Convert(Controller controller, DownloadJob download)
        {
            // The as-cast yields null for any other type, and the check below rejects that with
            // ArgumentException.
            var backBlazeDownloadJob = download as BackBlazeDownloadJob;
            if (backBlazeDownloadJob == null)
            {
                throw new ArgumentException("Expected type of download job id " + typeof(BackBlazeDownloadJob).Name + ". But actual is " + download.GetType().Name);
            }

            // Progress is the job's percent, and the state text is the BackBlaze progress state
            // set by BackBlazeManager, such as RestoreFromB2 or Unknown. Both links are absolute
            // and use the incoming request's scheme.
            return new DownloadModel
            {
                Id = backBlazeDownloadJob.Id,
                Name = backBlazeDownloadJob.Name,
                Status = backBlazeDownloadJob.Status.ToString(),
                ErrorMessage = backBlazeDownloadJob.ErrorMessage,
                Progress = new DownloadProgressModel
                {
                    Progress = backBlazeDownloadJob.Progress,
                    DownloadProgressState = backBlazeDownloadJob.BackBlazeDownloadProgressState.ToString()
                },
                SnapshotId = backBlazeDownloadJob.DownloadSnapshot.Id,
                Url = controller.Url.Action("GetDownload", "DownloadJob", new { id = download.Id }, controller.Request.Scheme),
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = backBlazeDownloadJob.DownloadSnapshot.Id }, controller.Request.Scheme)
            };
        }

        /// <summary>
        /// ValidationCode is the numeric value of the validation code and ValidationCodeStr its name.
        /// </summary>
        public override ValidationResultModelBase Convert(CredentialsModelValidationResult result)
        {
            // This is a direct cast, so any other result type throws InvalidCastException. Unlike
            // the ActiveScale converter, it returns the base model type rather than a
            // provider-specific subclass.
            var backBlazeResult = (BackBlazeCredentialsModelValidationResult)result;
            return new ValidationResultModelBase
            {
                ValidationCode = (int)backBlazeResult.BackBlazeCredentialsModelValidationEnum,
                ValidationCodeStr = backBlazeResult.BackBlazeCredentialsModelValidationEnum.ToString()
            };
        }
    }
}
