/*
 * Fills an AWSAuthModel from request headers instead of the body or route, so credentials and
 * bucket details travel outside the JSON payload. AddAWSAuthModelBinder puts the provider at the
 * front of MVC's provider list, and the provider hands out the binder only for AWSAuthModel. The
 * configuration controller also names the binder type directly on its parameter. Binding problems
 * are recorded in ModelState instead of thrown, so the action still runs.
 */
using Common.Models.AWS;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;

namespace AWSCloudReplicatorLogic.Controllers.AWSJobModelBinder
{
    public class AWSAuthModelBinder:IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }
            try
            {
                // The binder serves only AWSAuthModel; any other target type takes the else branch
                // and becomes a model error.
                if (bindingContext.ModelType == typeof(AWSAuthModel))
                {
                    var request = bindingContext.HttpContext.Request;
                    var bucketName = request.Headers["x-aws-bucketName"];
                    var loginRegion = request.Headers["x-aws-loginRegion"];
                    var accessKey = request.Headers["x-aws-accessKey"];
                    var secretKey = request.Headers["x-aws-secretKey"];
                    var model = new AWSAuthModel
                    {
                        Bucket = bucketName,
                        LoginRegion = loginRegion,
                        AccessKey = accessKey,
                        SecretKey = secretKey,
                        ServiceUrl = request.Headers["x-serviceURL"]
                    };
                    // Success marks the parameter as bound, and ModelName is set to the type name
                    // so later model-state entries use that key.
                    bindingContext.Result = ModelBindingResult.Success(model);
                    bindingContext.ModelName = typeof(AWSAuthModel).Name;
                    return Task.CompletedTask;
                }
                else
                {
                    throw new ArgumentException("Wrong headers supplied");
                }
            }
            catch(Exception ex)
            {
                // Errors go into ModelState under the current ModelName, and the completed task
                // lets the pipeline continue without a bound model.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, bindingContext.ModelMetadata);
                return Task.CompletedTask;
            }
            
        }
    }

    public static class AWSAuthModelBinderExtensions
    {
        public static MvcOptions AddAWSAuthModelBinder(this MvcOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            // Index 0 makes this provider be asked before the built-in ones, which would otherwise
            // try to bind the complex type from the body or query.
            options.ModelBinderProviders.Insert(0, new AWSAuthModelBinderProvider());
            return options;
        }
    }

    public class AWSAuthModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            // Returning null for any other type lets the next provider in the list handle it.
            if (context.Metadata.IsComplexType 
                && context.Metadata.ModelType == typeof(AWSAuthModel))
            {
                return new AWSAuthModelBinder();
            }
            return null;
        }


    }
}
