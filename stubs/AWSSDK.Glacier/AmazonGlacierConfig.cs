// Stand-in for Amazon.Glacier.AmazonGlacierConfig of the AWSSDK.Glacier package, which no registry
// here serves. It holds only the members 007_CloudInteractionManager calls; RegionEndpoint,
// ServiceURL, Timeout and SignatureVersion come from AWSSDK.Core's ClientConfig.
using Amazon.Runtime;

namespace Amazon.Glacier
{
    public class AmazonGlacierConfig : ClientConfig
    {
        public AmazonGlacierConfig()
        {
            AuthenticationServiceName = "glacier";
        }

        /// <summary>
        /// Names the service in the SDK's endpoint table, so a region alone resolves to the public
        /// endpoint (https://glacier.{region}.amazonaws.com).
        /// </summary>
        public override string RegionEndpointServiceName => "glacier";

        /// <summary>
        /// The Glacier API version; every request carries it in the x-amz-glacier-version header.
        /// </summary>
        public override string ServiceVersion => "2012-06-01";

        public override string UserAgent => "aws-sdk-dotnet-glacier-standin";
    }
}
