/*
 * Turns AWS data-layer objects into response models by overriding two Convert overloads from the
 * shared ModelConverters base. The download overload accepts only AWSDownloadJob and builds
 * absolute links to the download and its snapshot through the calling controller's URL helper. The
 * validation overload copies the AWS validation code, as both a number and its enum name, plus the
 * recommended region into an AWSValidationResultModel.
 */
using DataAccessLayer.Entities;
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Common.Models;
using Common.Models.AWS;
using DataAccessLayer.Entities.AWS;
using System.Linq.Expressions;
using ReplicatorCommon.ControllerModels;

namespace AWSCloudReplicatorLogic.Controllers
{
    /// <summary>
    /// Model converters for AWS replicator
    /// </summary>
    public class AWSModelConverters:ReplicatorCommon.ControllerModels.Converters.ModelConverters
    {
        /// <summary>
        /// Convert download response
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="download">Download job to convert from</param>
        /// <returns></returns>
        public override DownloadModel Convert(Controller controller, DownloadJob download)
        {
            AWSDownloadJob awsDownload = null;
            // Any job that is not an AWSDownloadJob is rejected with an ArgumentException naming
            // the expected and actual types.
            if (download is AWSDownloadJob awsd)
            {
                awsDownload = awsd;
            }
            else
            {
                throw new ArgumentException($"Expected type of download job id {typeof(AWSDownloadJob).Name}. But actual is {download.GetType().Name}");
            }
            // Status and progress state are sent as enum names, and the URLs are absolute because
            // the request scheme is passed to Url.Action.
            var model = new DownloadModel()
            {
                Id = awsDownload.Id,
                Name = awsDownload.Name,
                Status = awsDownload.Status.ToString(),
                ErrorMessage = awsDownload.ErrorMessage,
                Progress = new DownloadProgressModel
                {
                    Progress = awsDownload.Progress,
                    DownloadProgressState = awsDownload.AWSDownloadProgressState.ToString()
                },
                SnapshotId = awsDownload.DownloadSnapshot.Id,
                Url = controller.Url.Action("GetDownload", "DownloadJob", new { id = download.Id }, controller.Request.Scheme),
                SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = awsDownload.DownloadSnapshot.Id }, controller.Request.Scheme)
            };
            return model;
        }

        public override ValidationResultModelBase Convert(CredentialsModelValidationResult result)
        {
            // This overload expects an AWSCredentialsModelValidationResult, since it reads the
            // AWS-specific enum and region fields.
            var typedResult = result as AWSCredentialsModelValidationResult;
            var awsModelValidationResult = new AWSValidationResultModel();
            // The same enum value is sent twice: as an int for programs and as its name for
            // readers.
            awsModelValidationResult.ValidationCode = (int)typedResult.S3CredentialsModelValidationEnum;
            awsModelValidationResult.ValidationCodeStr = typedResult.S3CredentialsModelValidationEnum.ToString();
            awsModelValidationResult.RecommendedRegion = typedResult.RecommendedRegion;
            awsModelValidationResult.RecommendedRegionDisplayName = typedResult.RecommendedRegionDisplayName;
            return awsModelValidationResult;
        }
    }
}
