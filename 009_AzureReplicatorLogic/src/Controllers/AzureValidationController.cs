/*
 * Serves one HTTP POST endpoint that reports the standard blob access tier of an Azure storage
 * container. The request body is bound by a custom binder into a validation input model. The
 * action looks up the replicator named in the route and turns the bound model into Azure
 * credentials. It then asks that replicator's validation manager for the tier and returns it as
 * 200 OK. Any failure becomes a 400 response whose body is an error model carrying a numeric
 * validation code.
 */
using AzureReplicatorLogic.Controllers.Binders;
using AzureReplicatorLogic.Interfaces;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Attributes;
using ReplicatorCommon.ControllerModels.Converters;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Interfaces;
using System;
using System.Threading.Tasks;

namespace AzureReplicatorLogic.Controllers
{
    /// <summary>
    /// Azure validation controller.
    /// </summary>
    [CloudReplicatorControllerAttribute]
    public class AzureValidationController : Controller
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureValidationController"/> class.
        /// </summary>
        public AzureValidationController()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureValidationController"/> class.
        /// </summary>
        /// <param name="configuration">Configuration.</param>
        /// <param name="resolver">Resolver.</param>
        /// <param name="logger">Logger.</param>
        public AzureValidationController(IConfiguration configuration, ICloudReplicatorResolver resolver, ILog logger)
        {
            // These values are set only by this constructor; the parameterless constructor leaves
            // them null, and the action relies on the resolver and logger being present.
            Configuration = configuration;
            CloudReplicationResolver = resolver;
            Logger = logger;
        }

        /// <summary>
        /// Gets or sets configuration.
        /// </summary>
        public IConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets or sets cloud replicator resolver.
        /// </summary>
        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        public ILog Logger { get; set; }

        /// <summary>
        /// Gets or sets so-called model converter. Needed for exception/error converting to the <see cref="RequestErrorModel"/>.
        /// </summary>
        public AzureModelConverter ModelConverter { get; set; }

        /// <summary>
        /// Gets standart Azure blob tier.
        /// </summary>
        /// <param name="replicatorName">Replicator name-alias.</param>
        /// <param name="validationBase"><see cref="AzureValidationInputModel"/>.</param>
        /// <returns>Action result.</returns>
        [Route("api/v2/{replicatorName}/validation/standartAccessTier")]
        [HttpPost]
        public async Task<IActionResult> GetStandartAccessTier(string replicatorName, [ModelBinder(BinderType = typeof(AzureValidationInputModelBinder))][FromBody] ValidationInputModelBase validationBase)
        {
            // Declared before the try so that every catch block can use it; it stays null until
            // the converter is created inside the try.
            ModelConverters converters = null;

            try
            {
                if (validationBase == null)
                {
                    throw new ArgumentException("Incorrect authentication parameters");
                }

                converters = new AzureModelConverter();

                // The cast throws InvalidCastException if the resolved service is some other
                // replicator type; the generic catch then turns that into ValidationFailed.
                var azureReplicator = (AzureReplicator)CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);

                // This check only covers the resolver returning null for an unknown name, because
                // a direct cast of null yields null.
                if (azureReplicator == null)
                {
                    throw new Exception($"Incorrect cloud replicator. Expected: {nameof(AzureReplicator)}");
                }

                AzureAuthModel credentials = null;

                // The binder produces an AzureValidationInputModel only when the route names
                // "AzureReplicator", so any other type is rejected below.
                var azureAuthModel = validationBase as AzureValidationInputModel;

                if (azureAuthModel != null)
                {
                    credentials = new AzureAuthModel
                    {
                        ContainerName = azureAuthModel.ContainerName,
                        AccountKey = azureAuthModel.AccountKey,
                        AccountName = azureAuthModel.AccountName
                    };
                }
                else
                {
                    throw new Exception($"Invalid validation input parameters type: {validationBase.GetType().Name}");
                }

                // AzureReplicator fills ValidationManager from the resolver in its constructor;
                // the cast needs that service to implement IAzureValidationManager.
                var authManager = (IAzureValidationManager)azureReplicator.ValidationManager;

                var standartBlobTierModel = await authManager.GetStandardBlobTier(Logger, credentials.AccountName, credentials.AccountKey, credentials.ContainerName, credentials.LoginRegion);

                return Ok(standartBlobTierModel);
            }
            catch (NoInternetConnectionException noInternetEx)
            {
                Logger.LogError(noInternetEx.Message);
                // Connection failures are reported with the fixed NoInternetConnection code,
                // whatever the exception carries.
                var errorResult = converters?.Convert(noInternetEx, (int)CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
                return BadRequest(errorResult);
            }
            catch (CredentialsValidationException ex)
            {
                Logger.LogError(ex.Message);
                // The code comes from the validation result attached to the exception, so the
                // caller sees the specific credential or container failure.
                var errorResult = converters?.Convert(ex, (int)ex.ValidationResult.Code);
                return BadRequest(errorResult);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                // Any other failure, including a null body or an unexpected replicator, falls back
                // to the generic ValidationFailed code.
                int validationCode = (int)CloudReplicatorValidationAndErrorCodes.ValidationFailed;
                RequestErrorModel errorResult = converters?.Convert(ex, validationCode);
                return BadRequest(errorResult);
            }
        }
    }
}
