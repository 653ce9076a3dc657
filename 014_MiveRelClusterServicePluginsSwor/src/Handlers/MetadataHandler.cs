using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MiveRel.ClusterService.Plugins.Swordfish.Handlers
{
    /// <summary>
    /// Message handler in the Web API pipeline; requests and responses pass through unchanged, so
    /// the Redfish/Swordfish JSON is not wrapped.
    /// </summary>
    public class MetadataHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return base.SendAsync(request, cancellationToken);
        }
    }
}
