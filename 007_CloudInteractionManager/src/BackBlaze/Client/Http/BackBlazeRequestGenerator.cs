/*
 * Sends HTTP requests for the BackBlaze client and turns any non-success status into a
 * BackBlazeResponseWithNotSuccessStatusCodeException. One method hands the response body back as a
 * stream, and the other reads the body into a string. Each call creates its own HttpClient,
 * request and response, and shares nothing with other calls. Both methods add the caller's headers
 * without validation, set the HTTP method after building the request, and run the same status
 * check before the body is used.
 */
using CloudInteractionManager.BackBlaze.Exceptions;
using Common.Streams;
using Newtonsoft.Json;
using ReplicatorCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.BackBlaze.Client.Http
{
    public class BackBlazeRequestGenerator
    {
        /// <summary>
        /// Returns the body as a stream that is read only after the headers arrive, so the
        /// response, request and client must stay alive. They are wrapped into a
        /// ResourceWrapperStream together with the body, and the caller owns them through the
        /// returned stream.
        /// </summary>
        public async Task<Stream> CreateRequestAndWriteResponseToStream(string url, HttpMethod webRequestMethod,
            List<KeyValuePair<string, object>> headersWithValues, TimeSpan timeout, CancellationToken cancellationToken, string contentType = "b2/x-auto")
        {
            // Set only after the wrapper takes the resources. Any earlier throw, including the
            // status check, leaves it false, and the finally block then disposes everything
            // created so far.
            var responseObtained = false;
            HttpClient httpClient = null;
            HttpRequestMessage client = null;
            HttpResponseMessage response = null;
            try
            {
                var httpClientHandler = new HttpClientHandler();
                httpClient = new HttpClient(httpClientHandler);
                // TimeSpan.Zero means keep the HttpClient default timeout instead of setting one.
                if (timeout != TimeSpan.Zero)
                    httpClient.Timeout = timeout;

                client = new HttpRequestMessage(HttpMethod.Post, new Uri(url));

                foreach (var httpHeaderWithValue in headersWithValues)
                {
                    client.Headers.TryAddWithoutValidation(httpHeaderWithValue.Key, httpHeaderWithValue.Value.ToString());
                }
                // The request is built as POST and then switched to the caller's method, so the
                // method argument is the one that is sent.
                client.Method = webRequestMethod;
                // ResponseHeadersRead completes once the headers arrive and leaves the body
                // unread, which is why the response cannot be disposed on success.
                response = await httpClient.SendAsync(client, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                //the following information does not contain any sensitive information
                string responseMessageInformation = JsonConvert.SerializeObject(new HttpResponseInfo()
                {
                    Message = response.ReasonPhrase,
                    Status = ((int)response.StatusCode),
                    Code = response.StatusCode.ToString()
                });
                // The body is not read here, so the error text is the JSON status summary. For
                // example, a 404 response gives status 404, code "NotFound" and the reason phrase
                // as the message.
                CheckResponseByStatusAndThrowIfNotSuccess(response, responseMessageInformation);
                var responseStreamWithResources = new ResourceWrapperStream(await response.Content.ReadAsStreamAsync(), new List<IDisposable>
                {
                    response, client, httpClient
                });
                responseObtained = true;
                return responseStreamWithResources;
            }
            finally
            {
                if (!responseObtained)
                {
                    if (response != null) response.Dispose();
                    if (client != null) client.Dispose();
                    if (httpClient != null) httpClient.Dispose();
                }
            }
        }
        /// <summary>
        /// Sends the request, reads the whole response body into a string and returns it. If the
        /// status is not success, it throws with that body as the exception text. The client,
        /// request and response are disposed by their using blocks before the method returns.
        /// </summary>
        public async Task<string> CreateRequestAndGetResponseAsString(string url,
            Stream content,
            HttpMethod method,
            List<KeyValuePair<string, object>> headersWithValues,
            TimeSpan timeout, CancellationToken cancellationToken)
        {
                var httpClientHandler = new HttpClientHandler();

            using (var client = new HttpClient(httpClientHandler))
            {
                if (timeout != TimeSpan.Zero)
                    client.Timeout = timeout;
                using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(url)))
                {
                    foreach (var httpHeaderWithValue in headersWithValues)
                    {
                        httpRequestMessage.Headers.TryAddWithoutValidation(httpHeaderWithValue.Key, httpHeaderWithValue.Value.ToString());
                    }
                    httpRequestMessage.Method = method;
                    // Stream.Null counts as no content, so the request goes out without a body
                    // through the second send below.
                    if (content != null && content != Stream.Null)
                    {
                        httpRequestMessage.Content = new StreamContent(content);
                        using (var streamContent = httpRequestMessage.Content)
                        {
                            // Content-Type is set on the content's own headers, taking the value
                            // of the first header whose key is exactly "Content-Type".
                            if (headersWithValues.Any(s => s.Key.Contains("Content-Type")))
                            {
                                var contentValue = headersWithValues.Where(s => s.Key == "Content-Type").
                                    Select(v => v.Value).FirstOrDefault().ToString();
                                httpRequestMessage.Content.Headers.ContentType =
                                    new System.Net.Http.Headers.MediaTypeHeaderValue(contentValue);
                            }
                            using (var response = await client.SendAsync(httpRequestMessage, cancellationToken))
                            {
                                // The body is read before the status check so that the text of an
                                // error response becomes the exception's content.
                                var responseContent = await response.Content.ReadAsStringAsync();
                                CheckResponseByStatusAndThrowIfNotSuccess(response, responseContent);
                                return responseContent;
                            }
                        }
                    }
                    // Reached only when there is no content, because the branch above always
                    // returns or throws.
                    using (var response = await client.SendAsync(httpRequestMessage, cancellationToken))
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        CheckResponseByStatusAndThrowIfNotSuccess(response, responseContent);
                        return responseContent;
                    }
                }
            }
        }
        /// <summary>
        /// Any status outside the 2xx range throws. The given text becomes the exception's content:
        /// the JSON status summary for streamed calls, or the full body for string calls.
        /// </summary>
        private void CheckResponseByStatusAndThrowIfNotSuccess(HttpResponseMessage response, string responseContent)
        {
            if (response.IsSuccessStatusCode == false)
            {
                throw new BackBlazeResponseWithNotSuccessStatusCodeException(responseContent);
            }

        }
    }
}
