// Stand-in for Microsoft.Owin.Host.HttpListener, not served here: a System.Net.HttpListener loop that turns each request into an HttpRequestMessage for the Web API handler and writes its answer back.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin.Host.HttpListener
{
    public sealed class OwinHttpListener : IDisposable
    {
        private readonly System.Net.HttpListener _listener = new System.Net.HttpListener();
        private readonly HttpMessageInvoker _invoker;

        /// <summary>URLs as OWIN takes them, e.g. "http://+:9000".</summary>
        public OwinHttpListener(HttpMessageHandler handler, IEnumerable<string> urls)
        {
            _invoker = new HttpMessageInvoker(handler);
            foreach (string url in urls)
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                System.Net.HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(System.Net.HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                    request.Content = new StreamContent(context.Request.InputStream);
                foreach (string name in context.Request.Headers.AllKeys)
                {
                    string[] values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content?.Headers.TryAddWithoutValidation(name, values);
                }

                using (HttpResponseMessage answer = await _invoker.SendAsync(request, CancellationToken.None))
                {
                    response.StatusCode = (int)answer.StatusCode;
                    // Only the answer's own headers are copied, plus Content-Type from its
                    // content. Other content headers, such as Content-Disposition or
                    // Content-Encoding, are dropped, unlike the Web API OWIN adapter, which passes
                    // the content headers on too.
                    foreach (var header in answer.Headers)
                        if (!header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                            response.Headers.Add(header.Key, string.Join(",", header.Value));
                    byte[] body = answer.Content == null ? Array.Empty<byte>() : await answer.Content.ReadAsByteArrayAsync();
                    if (answer.Content?.Headers.ContentType != null)
                        response.ContentType = answer.Content.Headers.ContentType.ToString();
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            _invoker.Dispose();
        }
    }
}
