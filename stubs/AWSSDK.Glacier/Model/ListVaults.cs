// Stand-in for Amazon.Glacier.Model of the AWSSDK.Glacier package, which no registry here serves.
// It holds only what the one call 007_CloudInteractionManager makes (ListVaultsAsync) sends and
// answers: the ListVaults request and response and the vault entries of the answer.
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.Glacier.Model
{
    public class ListVaultsRequest : AmazonWebServiceRequest
    {
        /// <summary>
        /// "-" (the default) names the account whose credentials sign the request.
        /// </summary>
        public string AccountId { get; set; } = "-";
    }

    public class ListVaultsResponse : AmazonWebServiceResponse
    {
        public string Marker { get; set; }

        public List<DescribeVaultOutput> VaultList { get; set; } = new List<DescribeVaultOutput>();
    }

    public class DescribeVaultOutput
    {
        public string VaultName { get; set; }

        public string VaultARN { get; set; }

        public string CreationDate { get; set; }

        public long NumberOfArchives { get; set; }

        public long SizeInBytes { get; set; }
    }
}
