namespace AzureReplicatorLogic.Controllers.Binders
{
    using Common.Models.Azure;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    using ReplicatorCommon.ControllerModels;
    using ReplicatorCommon.Helpers;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// AzureValidationInputModel binder.
    /// Needed for checking model against the current applied replicator (or replicator alias).
    /// </summary>
    public class AzureValidationInputModelBinder : IModelBinder
    {
        /// <summary>
        /// Starts binding (in mvc core 2 is asynchronous).
        /// </summary>
        /// <param name="bindingContext">Binding context.</param>
        /// <returns>Awaitable task.</returns>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            try
            {
                // The replicator name is taken from the binding context rather than the body, so
                // the model type is chosen from the route before the body is read.
                var currentReplicatorName = ControllerModelsHelper.GetReplicatorNameFromModelMediaModelState(bindingContext);

                HttpRequest request = bindingContext.HttpContext.Request;

                // В зависимости от наименования репликатора отправляем разные типы моделей.
                switch (currentReplicatorName)
                {
                    // This must match the replicator registration name exactly, including case.
                    // Any other name, including an alias, goes to the default branch.
                    case "AzureReplicator":
                        // The request body stream is read directly here. This relies on nothing
                        // earlier in the pipeline having consumed it already.
                        var azureValidationInputModel = ControllerHelper.GetObjectFromRequestBody<AzureValidationInputModel>(request.Body);
                        bindingContext.Result = ModelBindingResult.Success(azureValidationInputModel);
                        // ModelName is set only after the result succeeds. On failure it keeps the
                        // incoming value, which is then used as the key for the model error.
                        bindingContext.ModelName = nameof(AzureValidationInputModel);
                        return Task.CompletedTask;

                    default:
                        throw new ArgumentException("No suitable models found.");
                }
            }
            catch (Exception ex)
            {
                // The unified error message will be returned to the caller.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, bindingContext.ModelMetadata);
                // No failed result is set here, so the parameter is left unbound and the action
                // receives null. The controller then reports this as incorrect authentication
                // parameters.
                return Task.CompletedTask;
            }
        }
    }
}
