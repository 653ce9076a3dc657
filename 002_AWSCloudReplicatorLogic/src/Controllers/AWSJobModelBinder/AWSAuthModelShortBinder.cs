/*
 * Follows the same header-binding pattern as AWSAuthModelBinder, but fills AWSAuthModelShort. A
 * provider registered at the front of MVC's list returns the binder only when the target type is
 * AWSAuthModelShort, and returns null for every other type. The binder places the model in the
 * binding result on success. Failures, including a wrong target type, go into ModelState and do
 * not throw.
 */
using Common.Models.AWS;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;

namespace AWSCloudReplicatorLogic.Controllers.AWSJobModelBinder
{
    /// <summary>
    /// The short form reads only the access key, secret key and service URL headers. It has no
    /// bucket or region, so it suits calls that do not target a specific bucket.
    /// </summary>
    public class AWSAuthModelShortBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }
            try
            {
                // Other model types are not bound here; they throw and are recorded as a model
                // error below.
                if (bindingContext.ModelType == typeof(AWSAuthModelShort))
                {
                    var request = bindingContext.HttpContext.Request;
                    var accessKey = request.Headers["x-aws-accessKey"];
                    var secretKey = request.Headers["x-aws-secretKey"];
                    var model = new AWSAuthModelShort
                    {
                        AccessKey = accessKey,
                        SecretKey = secretKey,
                        ServiceUrl = request.Headers["x-serviceURL"]
                    };
                    // Setting ModelName to the type name gives later model-state entries a fixed
                    // key.
                    bindingContext.Result = ModelBindingResult.Success(model);
                    bindingContext.ModelName = typeof(AWSAuthModelShort).Name;
                    return Task.CompletedTask;
                }
                else
                {
                    throw new ArgumentException("Wrong headers supplied");
                }
            }
            catch (Exception ex)
            {
                // Recording the error and returning a completed task keeps the request going; the
                // action must check ModelState to notice a failed bind.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, bindingContext.ModelMetadata);
                return Task.CompletedTask;
            }

        }
    }

    public static class AWSAuthModelShortBinderExtensions
    {
        public static MvcOptions AddAWSAuthModelShortBinder(this MvcOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            // Inserting at index 0 puts this provider ahead of the built-in providers and of any
            // provider added earlier. If both AWS extensions are called, the one called last is
            // asked first.
            options.ModelBinderProviders.Insert(0, new AWSAuthModelShortBinderProvider());
            return options;
        }
    }

    public class AWSAuthModelShortBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            // The provider matches only the exact type AWSAuthModelShort, so derived types fall
            // through to the other providers.
            if (context.Metadata.IsComplexType
                && context.Metadata.ModelType == typeof(AWSAuthModelShort))
            {
                return new AWSAuthModelShortBinder();
            }
            return null;
        }
    }
}
