/*
 * Maps AWS replicator entities onto the shared API models that the controllers return, as
 * overloads on top of the ModelConverters base. The download overload needs the calling controller
 * so it can build an absolute snapshot link using the current request's scheme. The validation
 * overload copies the validation enum both as a number and as a name.
 */
using Microsoft.AspNetCore.Mvc;
using System;

using Common;
using Common.Models;
using Common.Models.AWS;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.AWS;
using Common.Models.Azure;
using Common.Models.BackBlaze;
using Common.Models.S3Compatible;
using Common.Models.SimpleFileTransfer;

namespace CloudReplicatorServiceConsoleHost.Controllers.Converters
{
	/// <summary>
	/// AWS replicator model and replicator jobs converters.
	/// </summary>
	public class AWSModelConverters : ModelConverters
	{
		#region // Convert Replicator Jobs

		/// <summary>
		/// Converts object to Download model.
		/// </summary>
		/// <returns>Download model</returns>
		/// <param name="controller">Controller.</param>
		/// <param name="download">Download job to process.</param>
		public Common.Models.DownloadModel Convert(Controller controller, AWSDownloadJob download)
		{
			// The job must have a DownloadSnapshot, because its Id is used both for SnapshotId and
			// for the generated Snapshots/Get link.
			var m = new DownloadModel
			{
				Id = download.Id,
				Name = download.Name,
				Status = download.Status.ToString(),
				ErrorMessage = download.ErrorMessage,
				Progress = new DownloadProgressModel
				{
					Progress = download.Progress,
					DownloadProgressState = download.AWSDownloadProgressState.ToString(),
				},
				SnapshotId = download.DownloadSnapshot.Id,
				SnapshotUrl = controller.Url.Action("Get", "Snapshots", new { id = download.DownloadSnapshot.Id }, controller.Request.Scheme),
			};

			return m;
		}

		#endregion

		#region Convert Validation Result Statuses

		#region AWS Replicator

		/// <summary>
		/// Exposes S3CredentialsModelValidationEnum twice, so clients can switch on the number or
		/// show the name. For example, a member whose value is 3 gives ValidationCode 3 and that
		/// member's identifier as ValidationCodeStr.
		/// </summary>
		public AWSValidationResultModel Convert(AWSCredentialsModelValidationResult result)
		{
			var m = new AWSValidationResultModel();
			m.ValidationCode = (int)result.S3CredentialsModelValidationEnum;
			m.ValidationCodeStr = result.S3CredentialsModelValidationEnum.ToString();
			m.RecommendedRegion = result.RecommendedRegion;
			m.RecommendedRegionDisplayName = result.RecommendedRegionDisplayName;
			return m;
		}

		#endregion

		#endregion
	}
}
