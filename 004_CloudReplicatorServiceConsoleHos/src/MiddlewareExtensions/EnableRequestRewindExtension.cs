using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Internal;

namespace CloudReplicatorServiceConsoleHost.MiddlewareExtensions
{
    /// <summary>
    /// Enable request rewind extension.
    /// </summary>
    public static class EnableRequestRewindExtension
    {
        /// <summary>
        /// Use enable request rewind.
        /// </summary>
        /// <param name="builder">Application builder.</param>
        /// <returns>Returns enable request rewind.</returns>
        public static IApplicationBuilder UseEnableRequestRewind(this IApplicationBuilder builder)
        {
            // Register this early in the pipeline so every later middleware and controller sees a
            // rewindable body.
            return builder.UseMiddleware<RequestRewindMiddleware>();
        }
    }

    /// <summary>
    /// Enable rewind Middleware.
    /// </summary>
    public class RequestRewindMiddleware
    {
        /// <summary>
        /// Holds next request delegate.
        /// </summary>
        private readonly RequestDelegate _next;

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestRewindMiddleware"/> class.
        /// </summary>
        /// <param name="next">Next Request delegate.</param>
        public RequestRewindMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// Enable request rewind.
        /// </summary>
        /// <param name="context">Http context.</param>
        /// <returns>Returns task.</returns>
        public async Task Invoke(HttpContext context)
        {
            // Buffering the request body lets later code read it more than once, for example once
            // for logging and again for model binding. Without it the body stream can only be read
            // forward a single time.
            context.Request.EnableRewind();

            // Rewind must be enabled before the rest of the pipeline runs; this middleware has to
            // be registered ahead of anything that reads the body.
            await _next(context);
        }
    }
}
