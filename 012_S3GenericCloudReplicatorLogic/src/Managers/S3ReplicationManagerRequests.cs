using Common.Helpers;
using Common.Models;
using Common.Models.S3Compatible;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.S3Compatible.Base;
using ReplicatorCommon;
using ReplicatorCommon.Exceptions;
using System;
using System.Linq;
using System.Threading;

namespace S3GenericCloudReplicatorLogic.Managers
{
    /// <summary>
    /// Request builders shared by the S3 family: the auth model is rebuilt from the snapshot's
    /// stored S3 settings.
    /// </summary>
    public abstract partial class S3ReplicationManager<TS3UploadJob, TS3DownloadJob, TS3AuthModel, TS3AuthModelShort, TS3Snapshot, TS3AuthSnapshotSettings, TS3BrowsingParametersModel, TS3ValidationParameters>
    {
        /// <summary>
        /// Builds the full auth model from the stored bucket, region, keys, service URL and
        /// signature version.
        /// </summary>
        protected override AuthModelBase ConvertSettings(SnapshotSettings snapshotSettings)
        {
            if (snapshotSettings is TS3AuthSnapshotSettings settings)
            {
                return new TS3AuthModel
                {
                    AccessKey = settings.AccessKey,
                    SecretKey = settings.SecretKey,
                    Bucket = settings.BucketName,
                    LoginRegion = settings.LoginRegion,
                    ServiceUrl = settings.ServiceURL,
                    SignatureVersion = settings.SignatureVersion
                };
            }
            throw new ArgumentException("Snapshot settings are expected to be of type " + typeof(TS3AuthSnapshotSettings).Name);
        }

        /// <summary>
        /// Parts already stored in the item's ranges are listed so a resumed upload skips them.
        /// </summary>
        protected override ReplicationItemUploadRequest CreateUploadRequest(UploadJobItem i, CancellationToken cancellationToken)
        {
            return new ReplicationItemUploadRequest
            {
                AuthenticationSettings = ConvertSettings(i.UploadJob.UploadSnapshot.SnapshotSettings),
                CancellationToken = cancellationToken,
                FilePath = i.ReplicationItem.Path,
                UploadId = i.UploadId,
                UploadedPartsNumbers = i.UploadJobItemRanges.Select(r => r.PartNumber).ToList(),
                PartSize = i.UploadChunkSizeBytes,
                FileSize = i.ReplicationItem.Size,
                JobMetaInfo = i.UploadJob?.Id.ToString()
            };
        }

        /// <summary>
        /// The file is downloaded back to its original path; parts already stored are skipped.
        /// </summary>
        protected override ReplicationItemDownloadRequest CreateDownloadRequest(Job job, DownloadJobItem i, CancellationToken cancellationToken)
        {
            if (i.DownloadJob.DownloadSnapshot is TS3Snapshot snapshot)
            {
                return new ReplicationItemDownloadRequest
                {
                    AuthenticationSettings = ConvertSettings(snapshot.SnapshotSettings),
                    CancellationToken = job.CancellationTokenSource.Token,
                    OriginalFilePath = i.ReplicationItem.Path,
                    DownloadToFilePath = i.ReplicationItem.Path,
                    DownloadedPartsNumbers = i.DownloadJobItemRanges.Select(r => r.PartNumber).ToList(),
                    PartSize = i.DownloadChunkSizeBytes,
                    FileSize = i.ReplicationItem.Size,
                    JobMetaInfo = job.Id.ToString()
                };
            }
            throw new ArgumentException("Snapshot is expected to be of type " + typeof(TS3Snapshot).Name);
        }

        /// <summary>
        /// Only a lost connection reaches the caller, as NoInternetConnectionException; any other
        /// failure is logged and swallowed.
        /// </summary>
        protected override void RemoveSnapshotFromCloudSafe(Snapshot snapshot)
        {
            try
            {
                var credentials = ConvertSettings(snapshot.SnapshotSettings);
                var fileNames = snapshot.ReplicationItems.Select(i => FileHelper.GetFileName(i.Path)).ToList();
                cloudSnapshotRemover.RemoveSnapshotFromCloud(credentials, fileNames).Wait();
            }
            catch (Exception e)
            {
                if (ErrorsHelper.DetectConnectionLostException(e))
                {
                    throw new NoInternetConnectionException(ErrorsHelper.GetInnerMostExceptionOrSelf(e).Message);
                }
                logger.LogError($"{nameof(RemoveSnapshotFromCloudSafe)} failed. Snapshot id: {snapshot.Id}. Message: {ErrorsHelper.GetInnerMostExceptionOrSelf(e).Message}");
            }
        }
    }
}
