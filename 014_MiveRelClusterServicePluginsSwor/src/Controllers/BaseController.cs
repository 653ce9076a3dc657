/*
 * Generic base for Web API controllers that serve objects from the plugin's shared ClusterObjects
 * map, which is keyed by UID string. T is the single-item type and TU the collection type. Get(id)
 * matches an object by key and then by runtime type name. Get() returns the first stored value
 * whose type name equals TU's. Post runs ValidateInput with Create and then hands the object to
 * the subclass's CreateObject. Subclasses serve sub-resources through FindModelObjectAndProcess
 * and build log paths from RoutePrefix and MethodRoute, which read the routing attributes by
 * reflection.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using MiveRel.DTO;
using MiveRel.ClusterService.Common;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.Utils.Log;

namespace MiveRel.ClusterService.Plugins.Swordfish.Controllers
{
    /// <summary>Base REST controller.</summary>
    public abstract class BaseController<T, TU> : ApiController where T : Base where TU : BaseCollection<T>, new()
    {
        #region Private members

        /// <summary>REST controller operation.</summary>
        public enum EOperation
        {
            Get,
            Create,
            Update,
            Delete
        }

        /// <summary>
        /// Subclass hook that Post calls only after validation succeeds; Post returns this method's
        /// result and uses it for the Location link.
        /// </summary>
        protected abstract T CreateObject(T dataObject);

        /// <summary>Validate input parameters.</summary>
        protected bool ValidateInput(Base dataObject, out string message, EOperation operation = EOperation.Get)
        {
            // Every return path assigns message, as the out parameter requires, and Post sends it
            // as the 400 body.
            _logger.Info(string.Format("Validate input object (type = '{0}', operation = {1})", dataObject == null ? "null" : dataObject.GetType().Name, operation.ToString()));
            if (dataObject == null)
            {
                _logger.Warning("No object supplied.");
                message= "No object supplied."; ;
                return false;
            }

            if (!ModelState.IsValid)
            {
                _logger.Warning(string.Format("{0}", ModelState.ToString()));
                message = ModelState.ToString();
                return false;
            }

            // Create replaces the Uid with the placeholder before IsValid runs, so a posted object
            // is judged with that Uid instead of any Uid the client sent.
            if (operation == EOperation.Create)
                dataObject.Uid = "new";

            // Delete skips the model's own IsValid and only needs a non-empty Uid, checked next;
            // every other operation must pass IsValid.
            if (operation != EOperation.Delete && !dataObject.IsValid())
            {
                _logger.Error(string.Format("Supplied data object of type '{0}' with UID = '{1}' is not valid", dataObject.GetType().Name, dataObject.Uid));
                message = string.Format("Supplied data object of type '{0}' with UID = '{1}' is not valid", dataObject.GetType().Name, dataObject.Uid); ;
                return false;
            }

            if (operation == EOperation.Delete && string.IsNullOrEmpty(dataObject.Uid))
            {
                _logger.Warning(string.Format("Supplied data object of type '{0}' with UID = '{1}' is not valid", dataObject.GetType().Name, dataObject.Uid));
                message = string.Format("Supplied data object of type '{0}' with UID = '{1}' is not valid", dataObject.GetType().Name, dataObject.Uid);
                return false;
            }

            _logger.Debug(string.Format("Successful validation input data object"));
            message = "OK";
            return true;
        }

        /// <summary>Get route prefix from attribute.</summary>
        [NonAction]
        public string RoutePrefix()
        {
            // Inherit is true, so a prefix declared on a base type also counts. With no attribute
            // the result is null, and Get(id) then logs a path that starts with a slash.
            RoutePrefixAttribute attr = this.GetType()
                                           .GetCustomAttributes(typeof(RoutePrefixAttribute), true)
                                           .FirstOrDefault() as RoutePrefixAttribute;

            if (attr is RoutePrefixAttribute) 
                return attr.Prefix;

            return null;
        }

        /// <summary>Get method route from attribute.</summary>
        [NonAction]
        public string MethodRoute(string methodName)
        {
            // Joins the class prefix and the method's own template. On ChassisController,
            // MethodRoute("Thermal") gives "redfish/v1/Chassis" + "/" + "{id}/Thermal". After the
            // caller's Replace with id 7, the logged path is "redfish/v1/Chassis/7/Thermal". The
            // lookup is by method name, so renaming an action means changing the string passed
            // here.
            RouteAttribute attr = this.GetType()
                                      .GetMethod(methodName)
                                      .GetCustomAttributes(typeof(RouteAttribute), false)
                                      .FirstOrDefault() as RouteAttribute;

            if (attr is RouteAttribute)
                return RoutePrefix() + "/" + attr.Template;

            return null;
        }

        #endregion

        #region REST methods

        /// <summary>
        /// This field is static, so it is read from SwordfishPlugin.Instance when the controller
        /// type is first initialized, and the plugin instance must exist by then.
        /// </summary>
        private static MiveRel.Utils.Log.ILogger _logger = SwordfishPlugin.Instance.Logger;

        /// <summary>Get data object by UID.</summary>
        [Route("{id}")]
        [HttpGet]
        public HttpResponseMessage Get(string id)
        {
            _logger.Info(string.Format("GET object for '{0}'", RoutePrefix() + "/" + id));

            if (!ModelState.IsValid)
            {
                _logger.Warning(string.Format("GET {0}, {1}", HttpStatusCode.BadRequest, ModelState.ToString()));
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, ModelState.ToString());
            }
            if (string.IsNullOrEmpty(id))
            {
                _logger.Warning(string.Format("GET {0}, Invalid parameter - id", HttpStatusCode.BadRequest));
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Invalid parameter");
            }

            if (!SwordfishPlugin.Instance.ClusterObjects.ContainsKey(id))
            {
                _logger.Warning(string.Format("GET {0}, Object not found by key(id): {1}", HttpStatusCode.NotFound, id));
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, "Object not found");
            }

            var obj = SwordfishPlugin.Instance.ClusterObjects[id];
            
            // This compares simple type names only, so an object of another resource type stored
            // under this id is reported as not found. FindModelObject uses an as-cast instead.
            if (!obj.GetType().Name.Equals(typeof(T).Name))
            {
                _logger.Warning(string.Format("GET {0}, Object not found by name type", HttpStatusCode.NotFound));
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, "Object not found");
            }

            return Request.CreateResponse<Base>(HttpStatusCode.OK, obj);
        }

        /// <summary>Get list of all data objects.</summary>
        [Route("")]
        [HttpGet]
        public virtual HttpResponseMessage Get()
        {
            // The map's values are scanned and the first whose runtime type name equals TU's is
            // returned, so only one collection of each type can be reached.
            TU objs = SwordfishPlugin.Instance.ClusterObjects.Values.FirstOrDefault
                (
                    entry => entry.GetType().Name.Equals(typeof(TU).Name)
                ) as TU;

            if (objs == null)
            {
                _logger.Warning(string.Format("GET {0}, Object not found - no response content", HttpStatusCode.NotFound));
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, "Object not found");
            }

            return Request.CreateResponse<TU>(HttpStatusCode.OK, objs);
        }

        /// <summary>Creates the new local object.</summary>
        [HttpPost]
        public virtual HttpResponseMessage Post([FromBody] T dataObject)
        {
            string strMsg;
            if (!ValidateInput(dataObject, out strMsg, EOperation.Create))
            {
                _logger.Warning(string.Format("POST {0}, {1}", HttpStatusCode.BadRequest, strMsg));
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, strMsg);
            }

            dataObject = CreateObject(dataObject);

            _logger.Info(string.Format("POST {0}, {1}", HttpStatusCode.Created, dataObject));
            var response = Request.CreateResponse<T>(HttpStatusCode.Created, dataObject);
            // The Location link uses the Uid of the object that CreateObject returned, through the
            // route named DefaultApi.
            response.Headers.Location = new Uri(Url.Link("DefaultApi", new { id = dataObject.Uid }));
            return response;
        }

        [NonAction]
        public T FindModelObject(string id)
        {
            // This returns null both when the id is missing and, through the as-cast, when the
            // stored object is not a T.
            if (!SwordfishPlugin.Instance.ClusterObjects.ContainsKey(id))
            {
                return null;
            }

            return SwordfishPlugin.Instance.ClusterObjects[id] as T;
        }

        [NonAction]
        public HttpResponseMessage FindModelObjectAndProcess(string id, Func<T, Base> processing)
        {
            T obj = FindModelObject(id);

            // processing is called even when obj is null, so each selector must handle null
            // itself; every shown selector maps null to null.
            Base outObj = processing(obj);
            // A null from the selector, whether from an unknown id or an absent sub-object,
            // becomes 404.
            if (outObj == null)
            {
                _logger.Warning(string.Format("GET {0}, Object not found - no result", HttpStatusCode.NotFound));
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, "Object not found");
            }

            return Request.CreateResponse<Base>(HttpStatusCode.OK, outObj);
        }
        #endregion
    }
}
