// Stand-in for Amazon.Glacier.IAmazonGlacier of the AWSSDK.Glacier package, which no registry here
// serves. It holds only the members 007_CloudInteractionManager calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Glacier.Model;

namespace Amazon.Glacier
{
    public interface IAmazonGlacier : IDisposable
    {
        /// <summary>
        /// Lists the vaults of the account that signs the request (account id "-").
        /// </summary>
        Task<ListVaultsResponse> ListVaultsAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
