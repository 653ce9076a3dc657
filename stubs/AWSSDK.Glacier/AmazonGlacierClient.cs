// Stand-in for Amazon.Glacier.AmazonGlacierClient of the AWSSDK.Glacier package, which no registry
// here serves. It holds only the members 007_CloudInteractionManager calls. Requests go through
// AWSSDK.Core's own pipeline: endpoint from ServiceURL or the region, AWS Signature V4, retries,
// timeouts and error handling.
using System.Threading;
using System.Threading.Tasks;
using Amazon.Glacier.Internal;
using Amazon.Glacier.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;

namespace Amazon.Glacier
{
    public class AmazonGlacierClient : AmazonServiceClient, IAmazonGlacier
    {
        public AmazonGlacierClient(AWSCredentials credentials, AmazonGlacierConfig clientConfig)
            : base(credentials, clientConfig)
        {
        }

        protected override AbstractAWSSigner CreateSigner()
        {
            return new AWS4Signer();
        }

        public Task<ListVaultsResponse> ListVaultsAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var options = new InvokeOptions
            {
                RequestMarshaller = ListVaultsRequestMarshaller.Instance,
                ResponseUnmarshaller = ListVaultsResponseUnmarshaller.Instance
            };

            return InvokeAsync<ListVaultsResponse>(new ListVaultsRequest(), options, cancellationToken);
        }
    }
}
