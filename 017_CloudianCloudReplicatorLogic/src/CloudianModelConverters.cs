using System;
using Common.Models;
using Common.Models.Cloudian;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Cloudian;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.ControllerModels.Converters;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Maps Cloudian download jobs and credential validation results to web models.
    /// </summary>
    public class CloudianModelConverters : ModelConverters
    {
        public override DownloadModel Convert(Controller controller, DownloadJob download)
        {
            if (!(download is CloudianDownloadJob cloudianDownloadJob))
            {
                throw new ArgumentException("Expected type of download job id " + typeof(CloudianDownloadJob).Name + ". But actual is " + download?.GetType().Name);
            }

            return new DownloadModel
            {
                Id = cloudianDownloadJob.Id,
                Name = cloudianDownloadJob.Name,
                Status = cloudianDownloadJob.Status.ToString(),
                ErrorMessage = cloudianDownloadJob.ErrorMessage,
                Progress = new DownloadProgressModel
                {
                    Progress = cloudianDownloadJob.Progress,
                    DownloadProgressState = cloudianDownloadJob.CloudianDownloadProgressState.ToString(),
                },
                SnapshotId = cloudianDownloadJob.DownloadSnapshot.Id,
                Url = controller.Url.Action("GetDownload", "DownloadJob", new { id = download.Id }, controller.Request.Scheme),
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = cloudianDownloadJob.DownloadSnapshot.Id }, controller.Request.Scheme),
            };
        }

        /// <summary>
        /// ValidationCode is the numeric result code and ValidationCodeStr its name.
        /// </summary>
        public override ValidationResultModelBase Convert(CredentialsModelValidationResult result)
        {
            var cloudianResult = (CloudianCredentialsModelValidationResult)result;

            return new CloudianValidationResultModel
            {
                ValidationCode = (int)cloudianResult.S3CredentialsModelValidationEnum,
                ValidationCodeStr = cloudianResult.S3CredentialsModelValidationEnum.ToString(),
            };
        }
    }
}
