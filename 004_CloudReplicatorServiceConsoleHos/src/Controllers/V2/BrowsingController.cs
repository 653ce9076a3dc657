/*
 * Serves one HTTP GET that resolves a replicator by name, asks its items browser for the contents
 * of a cloud container, and returns that list in an OK result. Credentials and browsing parameters
 * come in through custom model binders, and the DisableQueries service filter runs on the action.
 * Any exception becomes a 400 response whose body is built by the replicator's model converter,
 * with a numeric code chosen by exception type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CloudReplicatorServiceConsoleHost.Binders;
using CloudReplicatorServiceConsoleHost.Filters;
using CloudReplicatorServiceConsoleHost.Helpers;
using Common.Models;
using Microsoft.AspNetCore.Mvc;
using ReplicatorCommon;
using ReplicatorCommon.ControllerModels.Converters;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;

namespace CloudReplicatorServiceConsoleHost.Controllers.V2
{
    public class BrowsingController : Controller
    {
        public BrowsingController(ICloudReplicatorResolver resolver)
        {            
            CloudReplicationResolver = resolver;
        }

        /// <summary>
        /// The resolver is asked for the replicator on every request, and nothing is cached between
        /// calls.
        /// </summary>
        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        /// <summary>
        /// Returns a list of all items in a cloud container.
        /// </summary>
        [ServiceFilter(typeof(DisableQueries))]
        [Route("api/v2/{replicatorName}/container/items")]
        [HttpGet]
        public async Task<IActionResult> GetAllContainerItems(string replicatorName, [ModelBinder(BinderType = typeof(AuthModelBinder))]AuthModelBase credentials, [ModelBinder(BinderType = typeof(BrowserParametersModelBinder))]BrowsingParametersModel browseParameters)
        {
            // This is declared outside the try so the catch blocks can use it. If resolving or
            // fetching the converter throws, it is still null, and the null-conditional calls
            // below then hand BadRequest a null model.
            ModelConverters converter = null;

            try
            {
                var replicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);

                // The converter is fetched before the existence check, so the replicator returned
                // by the resolver shapes the error bodies even when the check that follows throws.
                converter = ControllersHelper.GetModelConverter(replicator);

                // Model-state errors from the two binders are checked only after the converter is
                // set, so a binding failure still gets a converted error body.
                ControllersHelper.ValidateModelStateAndThrow(ModelState);
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(replicator, replicatorName);

                List<BaseCloudReplicationItemInfo> allItems = null;
                
                allItems = await replicator.ItemsBrowser.GetItemsInCloud(credentials, browseParameters);

                return Ok(allItems);
            }
            catch (NoInternetConnectionException ex)
            {             
                var model = converter?.Convert(ex, 101);
                return BadRequest(model);
            }
            catch (CredentialsValidationException ex)
            {
                var model = converter?.Convert(ex, ex.ValidationResult.Code);
                return BadRequest(model);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel model = null;

                // Only the direct inner exception is examined, so a credentials failure nested one
                // level deeper falls through to code 1.
                if (ex.InnerException is CredentialsValidationException ex1)
                {
                    model = converter?.Convert(ex1, ex1.ValidationResult.Code);
                    return BadRequest(model);
                }
                else
                {
                    model = converter?.Convert(ex, 1);
                    return BadRequest(model);
                }               
            }
            catch (Exception ex)
            {
                // This catch-all must stay last, since C# takes the first matching clause.
                // Anything not handled above is mapped to code 9.
                var model = converter?.Convert(ex, 9);
                return BadRequest(model);
            }
        }
    }
}
