// Stand-in for Microsoft.Owin.Hosting (WebApp.Start, StartOptions), not served here: runs the startup class's Configuration(IAppBuilder) and listens on the given URLs with OwinHttpListener.
using System;
using System.Collections.Generic;
using Microsoft.Owin.Host.HttpListener;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        /// <summary>Returns the listener; disposing it stops listening.</summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var builder = new AppBuilder();
            object startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });
            var listener = new OwinHttpListener(builder.Handler, options.Urls);
            listener.Start();
            return listener;
        }
    }
}
