/*
 * Builds a SimpleFileTransferAuthModel from the x-sft-login and x-sft-password request headers
 * instead of the body. Binding succeeds only when the target type is exactly
 * SimpleFileTransferAuthModel. Any other type, or any exception while reading, is recorded as a
 * model-state error against the current model name. In that case the result stays unset, so
 * binding counts as failed rather than throwing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Common.Models.SimpleFileTransfer;

namespace SimpleFileTransferReplicatorLogic.Controllers.SimpleFIleTransferJobModelBinder
{
    public class SimpleFileTransferModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }
            try
            {
                if (bindingContext.ModelType == typeof(SimpleFileTransferAuthModel))
                {

                    HttpRequest request = bindingContext.HttpContext.Request;
                    var login = request.Headers["x-sft-login"];
                    var password = request.Headers["x-sft-password"];

                    var connection = new SimpleFileTransferAuthModel()
                    {
                        Login = login,
                        Password = password
                    };

                    bindingContext.Result = ModelBindingResult.Success(connection);
                    bindingContext.ModelName = typeof(SimpleFileTransferAuthModel).Name;

                    return Task.CompletedTask;
                }
                else
                {
                    throw new ArgumentException("Wrong headers supplied");
                }
            }
            catch (Exception ex)
            {
                // Errors go into ModelState and are not rethrown, so the request continues with an
                // unbound model.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, bindingContext.ModelMetadata);
            }
            return Task.CompletedTask;
        }
    }

}
