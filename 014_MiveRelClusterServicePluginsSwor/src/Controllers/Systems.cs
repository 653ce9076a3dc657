/*
 * Serves read-only HTTP GET routes for storage systems under redfish/v1/StorageSystems, walking
 * from a system found by id down to its Ethernet interfaces and their VLANs. Each action logs the
 * request path, rebuilt by putting the route values into the route template. It then passes the id
 * and a selector to the base controller's lookup, and the selector picks the sub-resource from the
 * found object. A second controller for System1 objects only refuses creation.
 */
using MiveRel.ClusterService.Common;
using MiveRel.ClusterService.Plugins.Swordfish.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Controllers
{
    [RoutePrefix("redfish/v1/StorageSystems")]
    public class StorageSystemsController : BaseController<ComputerSystem, StorageSystemCollection>
    {
        private const string EthernetInterfacesRoute = "EthernetInterfaces";
        private const string VLANsRoute = "VLANs";

        static private MiveRel.Utils.Log.ILogger _logger = SwordfishPlugin.Instance.Logger;


        /// <summary>
        /// Storage systems cannot be created here: any base-controller path that calls this throws
        /// NotSupportedException.
        /// </summary>
        protected override ComputerSystem CreateObject(ComputerSystem dataObject)
        {
            throw new NotSupportedException();
        }

        [Route("{id}/EthernetInterfaces")]
        [HttpGet]
        public HttpResponseMessage EthernetInterfaces(string id)
        {
            // The {id} placeholder is replaced with the actual id so the log shows the concrete
            // path; for example, id "7" appears in place of {id}.
            _logger.Info("GET '{0}'", MethodRoute(EthernetInterfacesRoute).Replace("{id}",id));
            return FindModelObjectAndProcess(id, obj => { return obj?.EthernetInterfaceCollection; } );
        }

        [Route("{id}/EthernetInterfaces/{ifaceid}")]
        [HttpGet]
        public HttpResponseMessage EthernetInterface(string id, string ifaceid)
        {
            _logger.Info("GET '{0}'", MethodRoute("EthernetInterface").Replace("{id}", id).Replace("{ifaceid}", ifaceid));
            return FindModelObjectAndProcess(id, obj => { return obj?.EthernetInterfaceCollection[ifaceid]; });
        }

        [Route("{id}/EthernetInterfaces/{ifaceid}/VLANs")]
        [HttpGet]
        public HttpResponseMessage EthernetInterfaceVLANs(string id, string ifaceid)
        {
            _logger.Info("GET '{0}'", MethodRoute("EthernetInterfaceVLANs").Replace("{id}", id).Replace("{ifaceid}", ifaceid));
            // If the system or the indexed interface is null, the null-conditional chain returns
            // null instead of throwing.
            return FindModelObjectAndProcess(id, obj => { return obj?.EthernetInterfaceCollection[ifaceid]?.VLANsCollection; });
        }

        [Route("{id}/EthernetInterfaces/{ifaceid}/VLANs/{vlanid}")]
        [HttpGet]
        public HttpResponseMessage EthernetInterfaceVLAN(string id, string ifaceid, string vlanid)
        {
            _logger.Info("GET '{0}'", MethodRoute("EthernetInterfaceVLAN").Replace("{id}", id).Replace("{ifaceid}", ifaceid).Replace("{vlanid}", vlanid));
            // The same chain goes one level deeper: system, then interface by ifaceid, then VLAN
            // by vlanid within that interface.
            return FindModelObjectAndProcess(id, obj => { return obj?.EthernetInterfaceCollection[ifaceid]?.VLANsCollection[vlanid]; });
        }
    }

    public class SystemsController : BaseController<System1, System1Collection>
    {
        /// <summary>
        /// Systems likewise cannot be created through this controller.
        /// </summary>
        protected override System1 CreateObject(System1 dataObject)
        {
            throw new NotSupportedException();
        }
    }
}
