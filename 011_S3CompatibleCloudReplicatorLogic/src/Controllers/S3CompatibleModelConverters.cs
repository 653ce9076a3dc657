/*
 * Turns S3-compatible download job entities and credential validation results into the API
 * response models used by the shared converter base. The download overload accepts only the
 * concrete S3-compatible job type. It uses the calling controller's URL helper and request scheme
 * to build absolute links to the job and its snapshot. The validation overload exposes the S3
 * validation enum both as its integer value and as its member name.
 */
using System;
using Common.Models;
using Common.Models.S3Compatible;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.S3Compatible;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.ControllerModels.Converters; 

namespace S3CompatibleCloudReplicatorLogic.Controllers
{
  public class S3CompatibleModelConverters : ModelConverters
  {
    public override DownloadModel Convert(Controller controller, DownloadJob download)
    {
      S3CompatibleDownloadJob s3CompatibleDownloadJob = null;
      // Any other DownloadJob subtype is rejected with ArgumentException and not converted,
      // because the progress state and snapshot fields exist only on the S3-compatible entity.
      if (download is S3CompatibleDownloadJob downloadJob)
      {
        s3CompatibleDownloadJob = downloadJob;
      }
      else
      {
        throw new ArgumentException($"Expected type of download job id {typeof(S3CompatibleDownloadJob).Name}. But actual is {download.GetType().Name}");
      }

      // SnapshotId and SnapshotUrl both read DownloadSnapshot.Id, so the job must have its
      // snapshot loaded before conversion.
      return new DownloadModel
      {
        Id = s3CompatibleDownloadJob.Id,
        Name = s3CompatibleDownloadJob.Name,
        Status = s3CompatibleDownloadJob.Status.ToString(),
        ErrorMessage = s3CompatibleDownloadJob.ErrorMessage,
        Progress = new DownloadProgressModel
        {
          Progress = s3CompatibleDownloadJob.Progress,
          DownloadProgressState = s3CompatibleDownloadJob.S3CompatibleDownloadProgressState.ToString()
        },
        SnapshotId = s3CompatibleDownloadJob.DownloadSnapshot.Id,
        Url = controller.Url.Action("GetDownload", "DownloadJob", new { id = download.Id }, controller.Request.Scheme),
        SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = s3CompatibleDownloadJob.DownloadSnapshot.Id }, controller.Request.Scheme),
      };
    }
    public override ValidationResultModelBase Convert(CredentialsModelValidationResult result)
    {
      // ValidationCode carries the enum member's numeric value and ValidationCodeStr its name, so
      // clients can match on either form.
      var s3Result = result as S3CompatibleCredentialsModelValidationResult;
      return new S3CompatibleValidationResultModel
      {
        ValidationCode = (int)s3Result.S3CredentialsModelValidationEnum,
        ValidationCodeStr = s3Result.S3CredentialsModelValidationEnum.ToString()
      };
    }

  }
}
