/*
 * Extends the shared downloader, uploader and browser contracts with S3-specific calls: listing
 * multipart uploads, checking whether items were restored to S3, and deleting a snapshot's items.
 */
using Amazon.S3.Model;
using Common.Interfaces;
using Common.Models;
using CloudInteractionManager.S3CompatibleBase.S3;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.S3Compatible.Interfaces
{
    public interface IS3Operations : IDownloaderLowLevel, IUploaderLowLevel, IBrowserLowLevel
    {
        Task<List<MultipartUpload>> GetListOfMultipartUploadsAsync(AuthModelBase credentials, CancellationToken cancellationToken);

        Task<bool> AllItemsRestoredAsync(IEnumerable<ItemRestoredToS3Model> itemRestoredToS3Models);

        Task DeleteSnapshotFromCloud(AuthModelBase credentials, List<string> items);
    }
}
