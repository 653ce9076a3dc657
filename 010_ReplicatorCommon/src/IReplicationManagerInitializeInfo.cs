/*
 * Groups settable references that are handed around together: the download-job, upload-job and
 * replication units of work, configuration, the uploader, downloader and browser, a cloud snapshot
 * remover, the validation manager and a logger.
 */
using Common.Interfaces;

using DataAccessLayer.Interfaces;

using Microsoft.Extensions.Configuration;

using ReplicatorCommon.Interfaces;

namespace ReplicatorCommon
{
    public interface IReplicationManagerInitializeInfo
    {
        IDownloadJobUnitOfWork DownloadJobUnitOfWork { get; set; }

        IUploadJobUnitOfWork UploadJobUnitOfWork { get; set; }

        IReplicationUnitOfWork ReplicationUnitOfWork { get; set; }

        IConfiguration Configuration { get; set; }

        IReplicationItemsUploader Uploader { get; set; }

        IReplicationItemsDownloader Downloader { get; set; }

        IReplicationItemsBrowser Browser { get; set; }

        ICloudSnapshotRemover SnapshotRemover { get; set; }

        IValidationManager ValidationManager { get; set; }

        ILog Logger { get; set; }
    }
}
