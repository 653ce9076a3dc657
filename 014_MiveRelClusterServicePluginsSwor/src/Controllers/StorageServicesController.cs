/*
 * Serves storage services under redfish/v1/StorageServices, together with their sub-resources.
 * Each action logs its concrete path, which MethodRoute builds. Most actions then pass a selector
 * to FindModelObjectAndProcess. The selector picks a collection, or one entry of it, from the
 * StorageService stored under id. An id that is missing or not a StorageService gives 404, and so
 * does a null selection. Drives, FileSystems and StorageServiceCapabilities answer 200 with no
 * body and never read ClusterObjects.
 */
using System;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using MiveRel.DTO;
using MiveRel.Utils.Log;
using MiveRel.ClusterService.Plugins.Swordfish.Models;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Controllers
{
    /// <summary>StorageServices controller.</summary>
    [RoutePrefix("redfish/v1/StorageServices")]
    public class StorageServicesController : BaseController<StorageService, StorageServiceCollection>
    {
        private static ILogger _logger = SwordfishPlugin.Instance.Logger;

        /// <summary>
        /// MethodRoute looks these strings up as method names, so each must equal the name of its
        /// action method and not just match the URL segment.
        /// </summary>
        private const string StorageGroupsRoute = "StorageGroups";
        private const string InitiatorEndpointGroupsRoute = "InitiatorEndpointGroups";
        private const string TargetEndpointGroupsRoute = "TargetEndpointGroups";
        private const string EndpointsRoute = "Endpoints";
        private const string StoragePoolsRoute = "StoragePools";
        private const string VolumesRoute = "Volumes";
        private const string DrivesRoute = "Drives";
        private const string ClassesOfServiceRoute = "ClassesOfService";
        private const string FileSystemsRoute = "FileSystems";
        private const string StorageServiceCapabilitiesRoute = "StorageServiceCapabilities";
        
        /// <summary>
        /// Storage services cannot be created through this controller: Post validates the body and
        /// then throws here.
        /// </summary>
        protected override StorageService CreateObject(StorageService dataObject)
        {
            throw new NotSupportedException();
        }

        #region Sub-resources

        /// <summary>StorageServices.StorageGroups collection.</summary>
        [Route("{id}/StorageGroups")]
        [HttpGet]
        public HttpResponseMessage StorageGroups(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(StorageGroupsRoute)
                        .Replace("{id}", id)
                )
            );
            // Returns the whole StorageGroupsObjects collection. A failed id lookup reaches the
            // selector as null, which maps to null and so to 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.StorageGroupsObjects; });
        }

        /// <summary>StorageServices.StorageGroups single object with supplied groupid.</summary>
        [Route("{id}/StorageGroups/{groupid}")]
        [HttpGet]
        public HttpResponseMessage StorageGroup(string id, string groupid)
        {
            // Single-item actions pass their own method name as a literal, since no constant
            // exists for them, and replace the second placeholder too. For example, id 1 and
            // groupid 2 log "redfish/v1/StorageServices/1/StorageGroups/2".
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute("StorageGroup")
                        .Replace("{id}", id)
                        .Replace("{groupid}", groupid)
                )
            );
            // groupid goes through the collection's indexer, and only a null result from it turns
            // into 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.StorageGroupsObjects[groupid]; });
        }

        /// <summary>StorageServices.InitiatorEndpointGroups collection.</summary>
        [Route("{id}/InitiatorEndpointGroups")]
        [HttpGet]
        public HttpResponseMessage InitiatorEndpointGroups(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(InitiatorEndpointGroupsRoute)
                        .Replace("{id}", id)
                )
            );
            // Same pattern as StorageGroups: the whole initiator group collection, or 404 when the
            // service is not found.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.InitiatorEndpointGroupsObjects; });
        }

        /// <summary>StorageServices.InitiatorEndpointGroups single object with supplied groupid.</summary>
        [Route("{id}/InitiatorEndpointGroups/{groupid}")]
        [HttpGet]
        public HttpResponseMessage InitiatorEndpointGroup(string id, string groupid)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute("InitiatorEndpointGroup")
                        .Replace("{id}", id)
                        .Replace("{groupid}", groupid)
                )
            );
            // One initiator group chosen by groupid through the collection's indexer; a null entry
            // becomes 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.InitiatorEndpointGroupsObjects[groupid]; });
        }

        /// <summary>StorageServices.TargetEndpointGroups collection.</summary>
        [Route("{id}/TargetEndpointGroups")]
        [HttpGet]
        public HttpResponseMessage TargetEndpointGroups(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(TargetEndpointGroupsRoute)
                        .Replace("{id}", id)
                )
            );
            // Returns the target endpoint group collection of the stored service; a missing or
            // mistyped id leads to 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.TargetEndpointGroupsObjects; });
        }

        /// <summary>StorageServices.TargetEndpointGroups single object with supplied groupid.</summary>
        [Route("{id}/TargetEndpointGroups/{groupid}")]
        [HttpGet]
        public HttpResponseMessage TargetEndpointGroup(string id, string groupid)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute("TargetEndpointGroup")
                        .Replace("{id}", id)
                        .Replace("{groupid}", groupid)
                )
            );
            // Picks one target group by groupid; the route placeholder and the parameter share the
            // name groupid, which the Replace call above depends on.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.TargetEndpointGroupsObjects[groupid]; });
        }

        /// <summary>StorageServices.Endpoints collection.</summary>
        [Route("{id}/Endpoints")]
        [HttpGet]
        public HttpResponseMessage Endpoints(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(EndpointsRoute)
                        .Replace("{id}", id)
                )
            );
            // Returns the endpoint collection; this property is named EndpointObjects, unlike the
            // ...sObjects names of the other collections.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.EndpointObjects; });
        }

        /// <summary>StorageServices.Endpoints single object with supplied epid.</summary>
        [Route("{id}/Endpoints/{epid}")]
        [HttpGet]
        public HttpResponseMessage Endpoint(string id, string epid)
        {
            // The placeholder here is {epid}, so the second Replace must use that exact text or
            // the log keeps the raw template.
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute("Endpoint")
                        .Replace("{id}", id)
                        .Replace("{epid}", epid)
                )
            );
            // One endpoint chosen by epid from EndpointObjects; a null result becomes 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.EndpointObjects[epid]; });
        }

        /// <summary>StorageServices.StoragePools collection.</summary>
        [Route("{id}/StoragePools")]
        [HttpGet]
        public HttpResponseMessage StoragePools(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(StoragePoolsRoute)
                        .Replace("{id}", id)
                )
            );
            // Returns the storage pool collection of the service stored under id.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.StoragePoolsObjects; });
        }

        /// <summary>StorageServices.StoragePools single object with supplied poolid.</summary>
        [Route("{id}/StoragePools/{poolid}")]
        [HttpGet]
        public HttpResponseMessage StoragePool(string id, string poolid)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute("StoragePool")
                        .Replace("{id}", id)
                        .Replace("{poolid}", poolid)
                )
            );
            // One pool chosen by poolid; for example, id 1 and poolid 3 log
            // "redfish/v1/StorageServices/1/StoragePools/3".
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.StoragePoolsObjects[poolid]; });
        }

        /// <summary>StorageServices.Volumes collection.</summary>
        [Route("{id}/Volumes")]
        [HttpGet]
        public HttpResponseMessage Volumes(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(VolumesRoute)
                        .Replace("{id}", id)
                )
            );
            // Returns the volume collection of the stored service; a null selection leads to 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.VolumesObjects; });
        }

        /// <summary>StorageServices.Volumes single object with supplied volumeid.</summary>
        [Route("{id}/Volumes/{volumeid}")]
        [HttpGet]
        public HttpResponseMessage Volume(string id, string volumeid)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute("Volume")
                        .Replace("{id}", id)
                        .Replace("{volumeid}", volumeid)
                )
            );
            // One volume chosen by volumeid through the VolumesObjects indexer.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.VolumesObjects[volumeid]; });
        }

        /// <summary>StorageServices.Drives collection.</summary>
        [Route("{id}/Drives")]
        [HttpGet]
        public HttpResponseMessage Drives(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(DrivesRoute)
                        .Replace("{id}", id)
                )
            );
            // Answers 200 with an empty body without looking up id, so any id, known or not, gets
            // the same response.
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        /// <summary>StorageServices.ClassesOfService collection.</summary>
        [Route("{id}/ClassesOfService")]
        [HttpGet]
        public HttpResponseMessage ClassesOfService(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(ClassesOfServiceRoute)
                        .Replace("{id}", id)
                )
            );
            // Returns the classes of service collection, following the same null-to-404 rule as
            // the other collections.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.ClassesOfServiceObjects; });
        }

        /// <summary>StorageServices.ClassesOfService single object with supplied classid.</summary>
        [Route("{id}/ClassesOfService/{classid}")]
        [HttpGet]
        public HttpResponseMessage ClassOfService(string id, string classid)
        {
            // The method name ClassOfService is singular while the route segment is
            // ClassesOfService; MethodRoute needs the method name.
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute("ClassOfService")
                        .Replace("{id}", id)
                        .Replace("{classid}", classid)
                )
            );
            // One class of service chosen by classid; a null entry becomes 404.
            return FindModelObjectAndProcess(id, (obj) => { return obj == null ? null : obj.ClassesOfServiceObjects[classid]; });
        }

        /// <summary>StorageServices.FileSystems collection.</summary>
        [Route("{id}/FileSystems")]
        [HttpGet]
        public HttpResponseMessage FileSystems(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(FileSystemsRoute)
                        .Replace("{id}", id)
                )
            );
            // Like Drives, this gives 200 with no body for any id and never reads ClusterObjects.
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        /// <summary>StorageServices.StorageServiceCapabilities collection.</summary> 
        [Route("{id}/StorageServiceCapabilities")]
        [HttpGet]
        public HttpResponseMessage StorageServiceCapabilities(string id)
        {
            _logger.Info(
                string.Format("GET '{0}'",
                    MethodRoute(StorageServiceCapabilitiesRoute)
                        .Replace("{id}", id)
                )
            );
            // Also an empty 200 for every id; no capabilities object is read from the stored
            // service.
            return Request.CreateResponse(HttpStatusCode.OK);
        }
        #endregion
    }
}
