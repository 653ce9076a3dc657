/*
 * Serves chassis resources under redfish/v1/Chassis. Item and collection reads come from
 * BaseController, and Thermal and Power return a sub-object of the stored Chassis through
 * FindModelObjectAndProcess.
 */
using System;
using System.Web.Http;
using System.Net.Http;

using MiveRel.Utils.Log;
using MiveRel.ClusterService.Plugins.Swordfish.Models;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Controllers
{
    /// <summary>Chassis controller.</summary>
    [RoutePrefix("redfish/v1/Chassis")]
    public class ChassisController : BaseController<Chassis, ChassisCollection>
    {
        private const string ThermalRoute = "Thermal";
        private const string PowerRoute = "Power";

        private static ILogger _logger = SwordfishPlugin.Instance.Logger;

        /// <summary>
        /// Chassis cannot be created: Post validates the body and then throws here.
        /// </summary>
        protected override Chassis CreateObject(Chassis dataObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>Get Chassis.Thermal information.</summary>
        [Route("{id}/Thermal")]
        [HttpGet]
        public HttpResponseMessage Thermal(string id)
        {
            _logger.Info(string.Format("GET '{0}'", MethodRoute("Thermal").Replace("{id}", id)));
            // An unknown id, a stored object that is not a Chassis, or a null ThermalObject all
            // give 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.ThermalObject; });
        }

        /// <summary>Get Chassis.Power information.</summary>
        [Route("{id}/Power")]
        [HttpGet]
        public HttpResponseMessage Power(string id)
        {
            _logger.Info(string.Format("GET '{0}'", MethodRoute("Power").Replace("{id}", id)));
            // As with Thermal, a null PowerObject, like a missing or non-Chassis id, becomes 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.PowerObject; });
        }
    }
}
