/*
 * Extends the shared uploader, downloader and browser contracts with BackBlaze-only operations,
 * each taking a BackBlazeAuthModel and a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Interfaces;
using Common.Models.BackBlaze;

namespace CloudInteractionManager.BackBlaze.Interfaces
{
    public interface IBackBlazeOperations : IUploaderLowLevel, IDownloaderLowLevel, IBrowserLowLevel
    {
        Task<BackBlazeUnfinishedlargeFilesResult> GetListOfUnfinishedLargeFiles(BackBlazeAuthModel credentials, CancellationToken cancellationToken);

        Task DeleteSnapshotFromCloud(BackBlazeAuthModel credentials, List<string> items, CancellationToken cancellationToken);

        /// <summary>
        /// Both day counts are nullable, so a caller can leave either lifecycle step unset.
        /// </summary>
        Task ConfigureBucketLifecycle(BackBlazeAuthModel credentials, int? daysFromHidingToDeleting, int? daysFromUploadingToHiding, string prefix, CancellationToken cancellationToken);
    }
}
