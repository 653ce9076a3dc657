// Stand-in for the ListVaults marshaller and unmarshaller of the AWSSDK.Glacier package, which no
// registry here serves; only what the one call 007_CloudInteractionManager makes needs. They turn it
// into the Glacier REST request GET /{accountId}/vaults and read its JSON answer or error.
using System;
using System.Collections.Generic;
using System.Net;
using Amazon.Glacier.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using ThirdParty.Json.LitJson;

namespace Amazon.Glacier.Internal
{
    internal class ListVaultsRequestMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        public static readonly ListVaultsRequestMarshaller Instance = new ListVaultsRequestMarshaller();

        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            var listVaultsRequest = (ListVaultsRequest)input;
            IRequest request = new DefaultRequest(input, "Amazon.Glacier");
            request.HttpMethod = "GET";
            request.Headers["x-amz-glacier-version"] = "2012-06-01";
            request.ResourcePath = "/{accountId}/vaults";
            // Only the account id goes into the request. The real marshaller also adds the limit
            // and marker query parameters when they are set, but this stub's request type carries
            // neither, so only the first page of vaults can be fetched and a Marker in the answer
            // cannot be sent back.
            request.AddPathResource("{accountId}", listVaultsRequest.AccountId ?? "-");
            return request;
        }
    }

    internal class ListVaultsResponseUnmarshaller : JsonResponseUnmarshaller
    {
        public static readonly ListVaultsResponseUnmarshaller Instance = new ListVaultsResponseUnmarshaller();

        public override AmazonWebServiceResponse Unmarshall(JsonUnmarshallerContext context)
        {
            var response = new ListVaultsResponse();
            context.Read();
            int targetDepth = context.CurrentDepth;
            while (context.ReadAtDepth(targetDepth))
            {
                if (context.TestExpression("Marker", targetDepth))
                    response.Marker = StringUnmarshaller.Instance.Unmarshall(context);
                else if (context.TestExpression("VaultList", targetDepth))
                    response.VaultList = UnmarshallVaultList(context);
            }

            return response;
        }

        private static List<DescribeVaultOutput> UnmarshallVaultList(JsonUnmarshallerContext context)
        {
            var vaults = new List<DescribeVaultOutput>();
            context.Read();
            if (context.CurrentTokenType == JsonToken.Null)
                return vaults;

            while (!context.Peek(JsonToken.ArrayEnd))
                vaults.Add(VaultUnmarshaller.Instance.Unmarshall(context));
            context.Read();
            return vaults;
        }

        /// <summary>
        /// Every error answer becomes an AmazonServiceException carrying the service's code and
        /// message (for example SignatureDoesNotMatch) and the HTTP status; the callers catch
        /// Exception, so no Glacier-specific exception type is kept.
        /// </summary>
        public override AmazonServiceException UnmarshallException(JsonUnmarshallerContext context,
            Exception innerException, HttpStatusCode statusCode)
        {
            ErrorResponse error = JsonErrorResponseUnmarshaller.GetInstance().Unmarshall(context);
            string message = string.IsNullOrEmpty(error.Message) ? $"Glacier answered {(int)statusCode} {statusCode}" : error.Message;
            return new AmazonServiceException(message, innerException, error.Type, error.Code, error.RequestId, statusCode);
        }
    }

    internal class VaultUnmarshaller : IUnmarshaller<DescribeVaultOutput, JsonUnmarshallerContext>
    {
        public static readonly VaultUnmarshaller Instance = new VaultUnmarshaller();

        public DescribeVaultOutput Unmarshall(JsonUnmarshallerContext context)
        {
            context.Read();
            if (context.CurrentTokenType == JsonToken.Null)
                return null;

            var vault = new DescribeVaultOutput();
            int targetDepth = context.CurrentDepth;
            while (context.ReadAtDepth(targetDepth))
            {
                // The real unmarshaller also reads LastInventoryDate, but this stub's
                // DescribeVaultOutput has no such property, so that field of each vault is passed
                // over.
                if (context.TestExpression("VaultName", targetDepth))
                    vault.VaultName = StringUnmarshaller.Instance.Unmarshall(context);
                else if (context.TestExpression("VaultARN", targetDepth))
                    vault.VaultARN = StringUnmarshaller.Instance.Unmarshall(context);
                else if (context.TestExpression("CreationDate", targetDepth))
                    vault.CreationDate = StringUnmarshaller.Instance.Unmarshall(context);
                else if (context.TestExpression("NumberOfArchives", targetDepth))
                    vault.NumberOfArchives = LongUnmarshaller.Instance.Unmarshall(context);
                else if (context.TestExpression("SizeInBytes", targetDepth))
                    vault.SizeInBytes = LongUnmarshaller.Instance.Unmarshall(context);
            }

            return vault;
        }
    }
}
