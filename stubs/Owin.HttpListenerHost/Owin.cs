// Stand-in for Owin's IAppBuilder and Web API's UseWebApi (Microsoft.AspNet.WebApi.Owin), not served here: the app builder keeps the Web API server as the one handler of every request.
using System.Net.Http;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>HttpServer runs the configuration's message handlers, then routing and the controllers.</summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }

    internal class AppBuilder : IAppBuilder
    {
        public HttpMessageHandler Handler { get; private set; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            Handler = (HttpMessageHandler)middleware;
            return this;
        }
    }
}
