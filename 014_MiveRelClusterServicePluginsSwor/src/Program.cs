using System.Net.Http.Formatting;
using System.Web.Http;

using Owin;

using MiveRel.ClusterService.Plugins.Swordfish.Handlers;

namespace MiveRel.ClusterService.Plugins.Swordfish
{
    public class WebServiceStartup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();
            // Attribute routes are mapped before the convention route so attribute-routed
            // controllers take part.
            config.MapHttpAttributeRoutes();

            // Configure Api routes without Api prefix. All routes will begin with /redfish/v1/
            config.Routes.MapHttpRoute(name: "DefaultApi",
                                       routeTemplate: "redfish/v1/{controller}/{id}",
                                       defaults: new { controller = "ServiceRoot", id = RouteParameter.Optional });

            // Finalizes the configuration; routes and services added after this point are not
            // picked up.
            config.EnsureInitialized();

            // Removing the XML formatter leaves JSON as the response format whatever the Accept
            // header asks for.
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            // Add message handler which will process metadata (create, update, delete etc.)
            config.MessageHandlers.Add(new MetadataHandler());
            // Published to the plugin so other code can reach the same configuration.
            SwordfishPlugin.Instance.HttpConfiguration = config;

            appBuilder.UseWebApi(config);
        }
    }
}
