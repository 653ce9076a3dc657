/*
 * Converts Azure download jobs and Azure credential validation results from the data and common
 * layers into API models for controllers. A download job must be an AzureDownloadJob. Its links
 * are built as absolute URLs through the calling controller's URL helper, using the current
 * request's scheme. A validation result's Azure enum is exposed as both a number and a name.
 */
using Common.Models.Azure;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Azure;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.ControllerModels.Converters;
using System;

namespace AzureReplicatorLogic
{
    public class AzureModelConverter : ModelConverters
    {
        public override Common.Models.DownloadModel Convert(Controller controller, DownloadJob download)
        {
            AzureDownloadJob azureDownloadJob = null;
            // Only AzureDownloadJob is accepted. Any other job type gets an ArgumentException
            // naming both the expected and the actual type.
            if (download is AzureDownloadJob)
            {
                azureDownloadJob = download as AzureDownloadJob;
            }
            else
            {
                throw new ArgumentException("Expected type of download job id " + typeof(AzureDownloadJob).Name + ". But actual is " + download.GetType().Name);
            }

            return new Common.Models.DownloadModel
            {
                Id = azureDownloadJob.Id,
                Name = azureDownloadJob.Name,
                Status = azureDownloadJob.Status.ToString(),
                ErrorMessage = azureDownloadJob.ErrorMessage,
                Progress = new Common.Models.DownloadProgressModel
                {
                    Progress = azureDownloadJob.Progress,
                    DownloadProgressState = azureDownloadJob.AzureDownloadProgressState.ToString()
                },
                SnapshotId = azureDownloadJob.DownloadSnapshot.Id,
                Url = controller.Url.Action("GetDownload", "DownloadJob", new { id = download.Id }, controller.Request.Scheme),
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = azureDownloadJob.DownloadSnapshot.Id }, controller.Request.Scheme)
            };
        }

        public override Common.Models.ValidationResultModelBase Convert(Common.Models.CredentialsModelValidationResult result)
        {
            // The caller must pass an AzureCredentialsModelValidationResult, because the as cast
            // yields null for any other type.
            Common.Models.Azure.AzureCredentialsModelValidationResult azureResult = result as Common.Models.Azure.AzureCredentialsModelValidationResult;

            var converted = new AzureValidationResultModel
            {
                ValidationCode = (int)azureResult.AzureCredentialsModelValidationEnum,
                ValidationCodeStr = azureResult.AzureCredentialsModelValidationEnum.ToString()
            };

            return converted;
        }
    }
}
