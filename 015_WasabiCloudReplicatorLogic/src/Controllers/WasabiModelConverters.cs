/*
 * Turns stored Wasabi entities into the API models that the replicator's controllers return, by
 * overriding the two Convert methods of the shared converter base. Download jobs become download
 * models with absolute links, and credential checks become numeric and named validation codes.
 */
using System;
using Common.Models;
using Common.Models.S3Compatible;
using Common.Models.Wasabi;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.Wasabi;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon.ControllerModels.Converters;

namespace WasabiCloudReplicatorLogic.Controllers {
	public class WasabiModelConverters : ModelConverters {
		public override DownloadModel Convert(Controller controller, DownloadJob download) {
			// Only Wasabi download jobs are accepted; any other job type throws an
			// ArgumentException naming both types.
			WasabiDownloadJob s3DownloadJob = download as WasabiDownloadJob;
			if (s3DownloadJob != null) {
			} else {
				throw new ArgumentException("Expected type of download job id " + typeof(WasabiDownloadJob).Name + ". But actual is " + download.GetType().Name);
			}

			// Both links are absolute and use the current request's scheme: Url targets
			// DownloadJob/GetDownload with the job id, and SnapshotUrl targets Snapshots/Get with
			// the snapshot id.
			return new DownloadModel {
				Id = s3DownloadJob.Id,
				Name = s3DownloadJob.Name,
				Status = s3DownloadJob.Status.ToString(),
				ErrorMessage = s3DownloadJob.ErrorMessage,
				Progress = new DownloadProgressModel {
					Progress = s3DownloadJob.Progress,
					DownloadProgressState = s3DownloadJob.WasabiDownloadProgressState.ToString(),
				},
				SnapshotId = s3DownloadJob.DownloadSnapshot.Id,
				Url = controller.Url.Action("GetDownload",
					"DownloadJob", new {download.Id}, controller.Request.Scheme),
				SnapshotUrl = controller.Url.Action("Get",
					"Snapshots", new {s3DownloadJob.DownloadSnapshot.Id}, controller.Request.Scheme),
			};
		}

		public override ValidationResultModelBase Convert(CredentialsModelValidationResult result) {
			// The caller must pass a Wasabi result, because the cast is not checked before its
			// enum is read.
			WasabiCredentialsModelValidationResult wasabiCredentialsModelValidationResult =
				result as WasabiCredentialsModelValidationResult;

			// A single enum value fills both fields: its integer value and its name.
			WasabiValidationResultModel wasabiValidationResultModel = new WasabiValidationResultModel {
				ValidationCode = (int) wasabiCredentialsModelValidationResult.S3CredentialsModelValidationEnum,
				ValidationCodeStr = wasabiCredentialsModelValidationResult.S3CredentialsModelValidationEnum
					.ToString(),
			};

			return wasabiValidationResultModel;
		}
	}
}
