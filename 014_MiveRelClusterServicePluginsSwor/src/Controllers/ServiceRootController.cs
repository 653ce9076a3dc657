/*
 * Answers the service root request with the first object in ClusterObjects whose runtime type name
 * is ServiceRoot.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Net;
using System.Net.Http;

using MiveRel.Utils.Log;
using MiveRel.ClusterService.Plugins.Swordfish.Models;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Controllers
{
    /// <summary>ServiceRoot controller.</summary>
    public class ServiceRootController : ApiController
    {
        private static ILogger _logger = SwordfishPlugin.Instance.Logger;
        
        /// <summary>Get ServiceRoot information.</summary>
        [HttpGet]
        public virtual HttpResponseMessage Get()
        {
            _logger.Info(string.Format("GET from ipAddress = TODO "));
            
            // There is no not-found branch: when nothing matches, objs is null and the status is
            // still 200.
            Base objs = SwordfishPlugin.Instance.ClusterObjects.Values.FirstOrDefault
                (entry => entry.GetType().Name.Equals(typeof(ServiceRoot).Name));

            return Request.CreateResponse<Base>(HttpStatusCode.OK, objs);
        }
    } //ServiceRootController
}
