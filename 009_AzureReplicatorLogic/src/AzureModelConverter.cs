/*
 * Maps Azure-specific domain objects to API response models. A download job becomes a
 * DownloadModel carrying its status, progress and absolute links, built with the calling
 * controller's URL helper and request scheme. A credentials validation result becomes an
 * AzureValidationResultModel with its code and blob tier.
 */
using Common.Models;
using Common.Models.Azure;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Azure;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.ControllerModels.Converters;
using System;
using static Common.Models.DownloadProgressModel;

namespace AzureReplicatorLogic
{
    public class AzureModelConverter : ModelConverters
    {
        public override DownloadModel Convert(Controller controller, DownloadJob download)
        {
            AzureDownloadJob azureDownloadJob = null;

            // Only Azure jobs are accepted; any other subtype ends the call with an
            // ArgumentException naming both types.
            if (download is AzureDownloadJob)
            {
                azureDownloadJob = download as AzureDownloadJob;
            }
            else
            {
                throw new ArgumentException("Expected type of download job id "+typeof(AzureDownloadJob).Name+". But actual is "+download.GetType().Name);
            }
            return new DownloadModel
            {
                Id = azureDownloadJob.Id,
                Name = azureDownloadJob.Name,
                Status = azureDownloadJob.Status.ToString(),
                ErrorMessage = azureDownloadJob.ErrorMessage,
                Progress = new DownloadProgressModel()
                {
                    Progress = azureDownloadJob.Progress,
                    DownloadProgressState = azureDownloadJob.AzureDownloadProgressState.ToString()
                },
                SnapshotId = azureDownloadJob.DownloadSnapshot.Id,
                Url = controller.Url.Action("GetDownload", "DownloadJob", new { id = download.Id }, controller.Request.Scheme),
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = azureDownloadJob.DownloadSnapshot.Id }, controller.Request.Scheme)
            };
        }


        public override ValidationResultModelBase Convert(CredentialsModelValidationResult  result)
        {
            // The caller must pass an Azure result; its enum supplies both the numeric code and
            // its name.
            var tmp = result as AzureCredentialsModelValidationResult;

            AzureValidationResultModel azureModel = new AzureValidationResultModel();
            azureModel.ValidationCode = (int)tmp.AzureCredentialsModelValidationEnum;
            azureModel.ValidationCodeStr = tmp.AzureCredentialsModelValidationEnum.ToString();
            // With no tier model, the name falls back to Hot and the id to 0.
            azureModel.StandardBlobTierName = tmp.StandardBlobTierModel==null?AzureStandartBlobTierModel.StandardBlobTier.Hot.ToString():tmp.StandardBlobTierModel.StandartBlobTierName;
            azureModel.StandardBlobTierId = tmp.StandardBlobTierModel == null ? 0 : tmp.StandardBlobTierModel.StandartBlobTierId;

            return azureModel;
        }
    }
}
