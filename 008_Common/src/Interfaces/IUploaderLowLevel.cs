/*
 * Upload contract: progress arrives through OnUploadProgressChanged, and UploadAsync and
 * ContinueUploadAsync each take credentials, a list of per-item parameters and a cancellation
 * token.
 */
using Common.EventArgs;
using Common.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Interfaces
{
    public interface IUploaderLowLevel
    {
        event Action<ReplicationItemUploadEventArgs> OnUploadProgressChanged;

        Task UploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> additionalParameters, CancellationToken token);

        Task ContinueUploadAsync(AuthModelBase credentials, List<UploadAdditionalParameters> additionalParameters, CancellationToken token);
    }
}
