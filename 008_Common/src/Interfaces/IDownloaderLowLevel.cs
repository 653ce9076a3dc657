/*
 * Download contract: progress arrives through OnDownloadProgressChanged, and DownloadAsync and
 * ContinueDownloadAsync each take credentials, a list of per-item parameters and a cancellation
 * token.
 */
using System;
using Common.EventArgs;
using Common.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Common.Interfaces
{
    public interface IDownloaderLowLevel
    {
        event Action<ReplicationItemDownloadEventArgs> OnDownloadProgressChanged;

        Task DownloadAsync(AuthModelBase credentials, List<DownloadAdditionalParameters> downloadParameters, CancellationToken token);
        
        Task ContinueDownloadAsync(AuthModelBase credentials,
            List<DownloadAdditionalParameters> downloadParameters, CancellationToken token);
    }
}
