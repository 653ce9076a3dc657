/*
 * Deserializes a request body into the validation-input model that fits the replicator named in
 * the model state. BindModelAsync buffers the body, copies it into a memory stream and rewinds
 * both. It then hands the copy to ControllerHelper.GetObjectFromRequestBody with the concrete type
 * chosen by an ordinal, case-sensitive name match. The first match sets the result and returns; no
 * match, or any read or parse failure, is recorded as a model state error instead of being thrown.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Common;
using Common.Models.AWS;
using Common.Models.BackBlaze;
using Common.Models.Azure;
using Common.Models.Cloudian;
using Common.Models.Wasabi;
using Common.Models.SimpleFileTransfer;
using Microsoft.AspNetCore.Http.Internal;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using ReplicatorCommon.ControllerModels;
using ReplicatorCommon.Helpers;
using Common.Models.ActiveScale;
using Common.Models.S3Compatible;

namespace CloudReplicatorServiceConsoleHost.Binders
{
    /// <summary>
    /// Binds validation input model.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.ModelBinding.IModelBinder" />
    public class ValidationInputModelBinder : IModelBinder
    {
        /// <inheritdoc />
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // Kept outside the try so a null context is thrown to the caller instead of recorded.
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            try
            {
                // Read before the body is touched; a failure here is caught like any other.
                var replicatorName = ControllerModelsHelper.GetReplicatorNameFromModelMediaModelState(bindingContext);
                var request = bindingContext.HttpContext.Request;
                // Must come before the copy: it makes the body seekable and buffered, so setting
                // Position to 0 afterwards works instead of throwing on a forward-only stream.
                request.EnableRewind();
                using (var memoryStream = new MemoryStream())
                {
                    // The method itself is synchronous, so it blocks on the async copy; the whole
                    // body is held in memory before deserializing.
                    request.Body.CopyToAsync(memoryStream).GetAwaiter().GetResult();
                    // Rewinds the request body so anything reading it after binding sees it from
                    // the start.
                    request.Body.Position = 0;
                    // Rewinds the copy; left at its end, the deserializer would find nothing to
                    // read.
                    memoryStream.Position = 0;

                    // Each branch differs only in the model type and in ModelName, which becomes
                    // the concrete type name here, unlike the browsing binder that uses the base
                    // model name.
                    if (replicatorName == "SimpleFileTransferReplicator")
                    {
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<SimpleFileTransferValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(SimpleFileTransferValidationInputModel);
                        return Task.CompletedTask;
                    }

                    if (replicatorName == "AWSCloudReplicator")
                    {
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<AWSValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(AWSValidationInputModel);
                        return Task.CompletedTask;
                    }

                    if (replicatorName == "BackBlazeReplicator")
                    {
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<BackBlazeValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(BackBlazeValidationInputModel);
                        return Task.CompletedTask;
                    }

                    if (replicatorName == "AzureReplicator")
                    {
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<AzureValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(AzureValidationInputModel);
                        return Task.CompletedTask;
                    }

                    if (replicatorName == "WasabiCloudReplicator")
                    {
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<WasabiValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(WasabiValidationInputModel);
                        return Task.CompletedTask;
                    }

                    if (replicatorName == "CloudianCloudReplicator")
                    {
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<CloudianValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(CloudianValidationInputModel);
                        return Task.CompletedTask;
                    }

                    if (replicatorName == "ActiveScaleCloudReplicator")
                    {
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<ActiveScaleValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(ActiveScaleValidationInputModel);
                        return Task.CompletedTask;
                    }

                    if (replicatorName == "S3CompatibleCloudReplicator")
                    {
                        // Any exception the helper throws while reading this stream lands in the
                        // catch below.
                        var objectFromBody = ControllerHelper.GetObjectFromRequestBody<S3CompatibleValidationInputModel>(memoryStream);
                        bindingContext.Result = ModelBindingResult.Success(objectFromBody);
                        bindingContext.ModelName = nameof(S3CompatibleValidationInputModel);
                        return Task.CompletedTask;
                    }

                    // Reached only when no name matched; the using block still disposes the memory
                    // stream as the exception leaves it.
                    throw new ArgumentException("No suitable models found.");
                }
            }
            catch (Exception ex)
            {
                // Records the exception under the current model name; Result is never set on this
                // path, so binding counts as failed without an exception escaping.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, bindingContext.ModelMetadata);
                return Task.CompletedTask;
            }
        }
    }
}
