/*
 * Builds a browsing-parameters model for a listing request from its HTTP headers, and picks the
 * concrete model class by replicator name. BindModelAsync gets that name from the model state
 * through ControllerModelsHelper and sends the request to one builder per replicator. Every
 * builder calls ParseHeaders for the same three headers and copies them into its own subclass of
 * BrowsingParametersModel. Apart from a null context, every failure ends up as a model state error
 * rather than an exception that reaches the caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using ReplicatorCommon.ControllerModels;
using Common.Models.AWS;
using Common.Models.BackBlaze;
using Common.Models.Azure;
using Common.Models.Wasabi;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Common.Helpers;
using Common.Models;
using Common.Models.Cloudian;
using Common.Models.S3Compatible;
using Common.Models.ActiveScale;

namespace CloudReplicatorServiceConsoleHost.Binders
{
    /// <summary>
    /// Binds browsing parameters model.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.ModelBinding.IModelBinder" />
    public class BrowserParametersModelBinder : IModelBinder
    {
        /// <inheritdoc />
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // Checked outside the try block, so a null context reaches the caller as an exception
            // instead of becoming a model error.
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            try
            {
                // The name selects the builder below and must equal one of the literals exactly,
                // because == on strings is ordinal and case-sensitive; "awscloudreplicator" would
                // fall through to the error branch.
                var replicatorName = ControllerModelsHelper.GetReplicatorNameFromModelMediaModelState(bindingContext);
                BrowsingParametersModel objectFromHeaders = null;

                if (replicatorName == "SimpleFileTransferReplicator")
                {
                    objectFromHeaders = GetSimpleFileTransferBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else if (replicatorName == "AWSCloudReplicator")
                {
                    objectFromHeaders = GetAWSBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else if (replicatorName == "WasabiCloudReplicator")
                {
                    objectFromHeaders = GetWasabiBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else if (replicatorName == "BackBlazeReplicator")
                {
                    objectFromHeaders = GetBackBlazeBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else if (replicatorName == "AzureReplicator")
                {
                    objectFromHeaders = GetAzureBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else if (replicatorName == "CloudianCloudReplicator")
                {
                    objectFromHeaders = GetCloudianBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else if (replicatorName == "ActiveScaleCloudReplicator")
                {
                    objectFromHeaders = GetActiveScaleBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else if (replicatorName == "S3CompatibleCloudReplicator")
                {
                    objectFromHeaders = GetS3CompatibleBrowsingParameters(bindingContext.HttpContext.Request);
                }
                else
                {
                    // An unmatched name is thrown and caught just below, so it becomes a model
                    // error and Result stays unset, which leaves binding failed.
                    throw new ArgumentException("Wrong headers supplied");
                }

                // The bound value is the concrete subclass, held under the base
                // BrowsingParametersModel type.
                bindingContext.Result = ModelBindingResult.Success(objectFromHeaders);
                // ModelName changes only on success; on failure the error is keyed under whatever
                // ModelName held before.
                bindingContext.ModelName = nameof(BrowsingParametersModel);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Catches errors from ParseHeaders and the unmatched-name error, and stores the
                // exception against the model name; nothing is rethrown, so the returned task
                // completes normally.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, bindingContext.ModelMetadata);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Same shape as the other builders: parse the shared headers, then fill the S3-compatible
        /// model with them unchanged.
        /// </summary>
        private BrowsingParametersModel GetS3CompatibleBrowsingParameters(HttpRequest httpContextRequest)
        {
            ParseHeaders(httpContextRequest, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);
            var result = new S3CompatibleBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }

        /// <summary>
        /// Reads the paging headers that every replicator shares. Only the count is parsed and
        /// checked: "25" gives 25, "-1" throws ArgumentException, and a missing or non-numeric
        /// value makes int.Parse throw. Zero passes, because the test is &lt; 0.
        /// </summary>
        private void ParseHeaders(HttpRequest request, out int maxNumberOfKeysInResponse, out string startFromKey, out string prefix)
        {
            maxNumberOfKeysInResponse = int.Parse(request.Headers["x-browse-maxNumberOfKeysInResponse"]);
            if (maxNumberOfKeysInResponse < 0)
            {
                throw new ArgumentException("'Max number of keys in response' value must be positive");
            }

            // The start key and prefix are taken as sent, with no check, so either may be absent
            // or empty.
            startFromKey = request.Headers["x-browse-startFromKey"];
            prefix = request.Headers["x-browse-prefix"];
        }

        /// <summary>
        /// The model type is fully qualified because its namespace has no using directive in this
        /// file.
        /// </summary>
        private BrowsingParametersModel GetSimpleFileTransferBrowsingParameters(HttpRequest request)
        {
            ParseHeaders(request, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);
            var result = new Common.Models.SimpleFileTransfer.SimpleFileTransferBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }

        /// <summary>
        /// AWS variant: the three parsed values go into the matching properties as they are.
        /// </summary>
        private BrowsingParametersModel GetAWSBrowsingParameters(HttpRequest request)
        {
            ParseHeaders(request, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);
            var result = new AWSBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }

        /// <summary>
        /// Identical to its siblings, so a change to which headers are read belongs in
        /// ParseHeaders, not in each builder.
        /// </summary>
        private BrowsingParametersModel GetBackBlazeBrowsingParameters(HttpRequest request)
        {
            ParseHeaders(request, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);

            var result = new BackBlazeBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }

        /// <summary>
        /// Azure variant, built from the same three header names as every other replicator.
        /// </summary>
        private BrowsingParametersModel GetAzureBrowsingParameters(HttpRequest request)
        {
            ParseHeaders(request, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);
            var result = new AzureBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }

        /// <summary>
        /// Wasabi variant, built the same way.
        /// </summary>
        private BrowsingParametersModel GetWasabiBrowsingParameters(HttpRequest request)
        {
            ParseHeaders(request, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);
            var result = new WasabiBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }

        /// <summary>
        /// Cloudian variant, built the same way.
        /// </summary>
        private BrowsingParametersModel GetCloudianBrowsingParameters(HttpRequest request)
        {
            ParseHeaders(request, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);

            var result = new CloudianBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }

        /// <summary>
        /// ActiveScale variant, the last of the builders, built the same way.
        /// </summary>
        private BrowsingParametersModel GetActiveScaleBrowsingParameters(HttpRequest request)
        {
            ParseHeaders(request, out int maxNumberOfKeyInResponse, out string startkey, out string prefix);
            var result = new ActiveScaleBrowsingParametersModel()
            {
                MaxNumberOfKeysInResponse = maxNumberOfKeyInResponse,
                StartFromKey = startkey,
                Prefix = prefix
            };

            return result;
        }
    }
}
