/*
 * Exposes HTTP endpoints that read and change the injected configuration on behalf of a named
 * replicator, and one that lists that replicator's endpoint regions. Most actions resolve the
 * replicator by name, run the existence check, fetch its model converter and then work on the
 * configuration through ConfigHelper or the indexer, returning OK on success. Failures become 400
 * responses with numeric codes. Connection failures get 101, credential failures get the code from
 * their validation result, and ParameterNotFoundInConfigException gets 110 where it is caught.
 * Other aggregates get 1, and anything else gets 10 after its message is logged. The three
 * ConfigureService overloads are told apart only by route, verb and parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CloudReplicatorServiceConsoleHost.Helpers;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.ControllerModels.Converters;
using ReplicatorCommon.Exceptions;
using ReplicatorCommon.Helpers;
using ReplicatorCommon.Interfaces;

namespace CloudReplicatorServiceConsoleHost.Controllers.V2
{
    public class ConfigurationController : Controller
    {
        public ConfigurationController(IConfiguration configuration, ICloudReplicatorResolver resolver, ILog logger)
        {
            Configuration = configuration;
            CloudReplicationResolver = resolver;
            Logger = logger;
        }

        public IConfiguration Configuration { get; set; }
        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }
        public ILog Logger { get; set; }

        [Route("api/v2/{replicatorName}/configuration")]
        [HttpPost]
        public IActionResult ConfigureService(string replicatorName, [FromBody]List<ConfigurationModel> items)
        {
            // This stays null until the replicator is resolved and checked, so an exception before
            // that point yields a 400 with a null model.
            ModelConverters converter = null;

            try
            {
                var replicator = CloudReplicationResolver
                            .GetServiceByName<ICloudReplicator>(replicatorName);

                // Here the existence check runs before the converter lookup, the reverse of the
                // order in the browsing controller.
                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(replicator, replicatorName);

                converter = ControllersHelper.GetModelConverter(replicator);

                // A missing or empty body is rejected only after the converter exists, so the
                // ArgumentException reaches the catch-all. There it is logged and converted with
                // code 10.
                if (items == null || items.Any() == false)
                {
                    throw new ArgumentException("Incorrect configuration arguments");
                }

                // Select is lazy, so these strings are built only when the helper enumerates them
                // for the log. For example, an item with Key "A" and Value "1" is logged as "Key:
                // A; Value: 1".
                var processedData = items.Select(i => "Key: " + i.Key + "; Value: " + i.Value);               
                Logger.LogInfo("Accepting configuration: " + StringHelper.IEnumerableToStringForLog(processedData, ", ", "null"));

                // Pairs are written through the indexer in list order, so for a duplicated key the
                // last value wins. Writes made before a failing item are not undone.
                foreach (var item in items)
                {
                    Configuration[item.Key] = item.Value;
                }

                return Ok();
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

                // As in the other actions, only the immediate inner exception is checked for a
                // credentials failure.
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
                // Only the message is logged, not the stack trace, before the error is mapped to
                // code 10.
                Logger.LogError(ex.Message);
                var model = converter?.Convert(ex, 10);
                return BadRequest(model);
            }
        }

        [Route("api/v2/{replicatorName}/configurationParameters")]
        [HttpGet]
        public IActionResult ConfigureService(string replicatorName)
        {
            ModelConverters converter = null;

            try
            {
                var replicator = CloudReplicationResolver
                            .GetServiceByName<ICloudReplicator>(replicatorName);

                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(replicator, replicatorName);

                converter = ControllersHelper.GetModelConverter(replicator);

                var returnValue = ConfigHelper.GetAllConfigurationParameters(Logger, Configuration);

                return new OkObjectResult(returnValue);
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
            catch (ParameterNotFoundInConfigException ex)
            {
                // A ParameterNotFoundInConfigException raised while reading the configuration is
                // answered with code 110 rather than the generic 10.
                var model = converter?.Convert(ex, 110);
                return BadRequest(model);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel model = null;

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
                Logger.LogError(ex.Message);
                var model = converter?.Convert(ex, 10);
                return BadRequest(model);
            }
        }

        [Route("api/v2/{replicatorName}/configurationParameters/{parameterName}")]
        [HttpGet]
        public IActionResult ConfigureService(string replicatorName, string parameterName)
        {
            ModelConverters converter = null;

            try
            {
                var replicator = CloudReplicationResolver
                            .GetServiceByName<ICloudReplicator>(replicatorName);

                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(replicator, replicatorName);

                converter = ControllersHelper.GetModelConverter(replicator);

                // A null or empty name throws ArgumentException after the converter is set, so the
                // catch-all logs it and converts it with code 10.
                if (string.IsNullOrEmpty(parameterName))
                {
                    throw new ArgumentException("Incorrect parameter arguments");
                }

                // The lookup goes through ConfigHelper with the logger and configuration rather
                // than reading the indexer directly.
                var returnValue = ConfigHelper.GetConfigurationParameterByName(Logger, Configuration, parameterName);

                return new OkObjectResult(returnValue);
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
            catch (ParameterNotFoundInConfigException ex)
            {
                var model = converter?.Convert(ex, 110);
                return BadRequest(model);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel model = null;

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
                Logger.LogError(ex.Message);
                var model = converter?.Convert(ex, 10);
                return BadRequest(model);
            }
        }

        [Route("api/v2/{replicatorName}/configurationParameters")]
        [HttpPost]
        public IActionResult ChangeConfigurationParameters(string replicatorName, [FromBody]List<ConfigurationModel> configurationModels)
        {
            ModelConverters converter = null;

            try
            {
                // The body is validated before the replicator is resolved. An empty list therefore
                // fails while the converter is still null: the message is logged and the 400
                // carries a null model.
                if (configurationModels == null || configurationModels.Any() == false)
                {
                    throw new ArgumentException("Incorrect configuration arguments");
                }

                var replicator = CloudReplicationResolver
                            .GetServiceByName<ICloudReplicator>(replicatorName);

                ControllersHelper.CheckReplicatorAndThrowErrorIfNotExist(replicator, replicatorName);

                converter = ControllersHelper.GetModelConverter(replicator);

                // Environment.CurrentDirectory is the process working directory, not the
                // application base directory. The path the helper receives therefore depends on
                // where the process was started.
                ConfigHelper.ModifyConfig(Logger,
                    System.Environment.CurrentDirectory,
                    configurationModels,
                    Configuration);

                return Ok();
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
            catch (ParameterNotFoundInConfigException ex)
            {
                var model = converter?.Convert(ex, 110);
                return BadRequest(model);
            }
            catch (AggregateException ex)
            {
                RequestErrorModel model = null;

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
                Logger.LogError(ex.Message);
                var model = converter?.Convert(ex, 10);
                return BadRequest(model);
            }
        }

        [Route("api/v2/{replicatorName}/configuration/endpointRegions")]
        [HttpGet]
        public IActionResult GetAllEndpointRegions(string replicatorName)
        {
            // The log entry is written before the try, so it appears even when resolution fails.
            Logger.LogInfo("Getting all endpoint regions");
            ModelConverters converter = null;

            try
            {
                var cloudReplicator = CloudReplicationResolver
                        .GetServiceByName<ICloudReplicator>(replicatorName);

                var regionsList = cloudReplicator.ValidationManager.GetEndpointRegions();

                return Ok(regionsList);
            }
            catch (Exception ex)
            {
                // Every exception here, whatever its type, is mapped to code 222.
                var model = converter?.Convert(ex, 222);
                return BadRequest(model);
            }
        }
    }
}
