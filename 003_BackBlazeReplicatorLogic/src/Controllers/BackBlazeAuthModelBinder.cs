/*
 * Binds BackBlaze credentials for controller actions from three request headers. For any model
 * type other than BackBlazeAuthModel, the ArgumentException is caught and turned into a model
 * state error. Binding failures therefore reach the action as invalid model state, and only a null
 * context throws.
 */
using System;
using System.Threading.Tasks;
using Common.Models.BackBlaze;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace BackBlazeReplicatorLogic.Controllers
{
    /// <summary>
    /// Builds BackBlaze credentials from the x-blackblaze-* request headers, as the service's
    /// AuthModelBinder does. An absent header leaves the matching property empty.
    /// </summary>
    public class BackBlazeAuthModelBinder : IModelBinder
    {
        /// <summary>
        /// The returned task is always already complete, since all the work is synchronous.
        /// </summary>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }
            try
            {
                if (bindingContext.ModelType == typeof(BackBlazeAuthModel))
                {
                    var request = bindingContext.HttpContext.Request;
                    var model = new BackBlazeAuthModel
                    {
                        AccountID = request.Headers["x-blackblaze-accountid"],
                        ApplicationKey = request.Headers["x-blackblaze-applicationkey"],
                        BucketName = request.Headers["x-blackblaze-bucket"]
                    };
                    bindingContext.Result = ModelBindingResult.Success(model);
                    bindingContext.ModelName = typeof(BackBlazeAuthModel).Name;
                    return Task.CompletedTask;
                }

                throw new ArgumentException("Wrong headers supplied");
            }
            catch (Exception ex)
            {
                // The error is keyed by the current model name, and Result stays unset, so the
                // model is not bound.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, bindingContext.ModelMetadata);
                return Task.CompletedTask;
            }
        }
    }
}
