/*
 * Shared controller logic for working with several cloud replicator implementations. Most methods
 * pick a replicator-specific class by comparing the replicator's exact runtime type: model
 * converters, validation parameters, and the download-job entity type handed to ControllerHelper.
 * GetAuthModelByValidationInputModel instead uses 'is' tests on the input model. The validation
 * region turns missing replicators, wrong replicator types and invalid model state into
 * exceptions. The logging region writes a request's start line, headers and body to the debug log
 * with values of secret-looking keys masked, and rewinds the body so later readers still get it.
 */
using AWSCloudReplicatorLogic;
using AWSCloudReplicatorLogic.Controllers;
using AzureReplicatorLogic;
using BackBlazeReplicatorLogic;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.AWS;
using Common.Models.ActiveScale;
using Common.Models.Azure;
using Common.Models.BackBlaze;
using Common.Models.Cloudian;
using Common.Models.S3Compatible;
using Common.Models.SimpleFileTransfer;
using Common.Models.Wasabi;
using CloudianReplicatorLogic;
using DataAccessLayer.Entities;
using Microsoft.AspNetCore.Http.Internal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using ReplicatorCommon;
using ReplicatorCommon.ControllerModels.Converters;
using ReplicatorCommon.Helpers;
using ActiveScaleCloudReplicatorLogic;
using S3CompatibleCloudReplicatorLogic;
using S3CompatibleCloudReplicatorLogic.Controllers;
using SimpleFileTransferReplicatorLogic;
using SimpleFileTransferReplicatorLogic.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WasabiCloudReplicatorLogic;
using WasabiCloudReplicatorLogic.Controllers;

namespace CloudReplicatorServiceConsoleHost.Helpers
{
    /// <summary>
    /// Contains methods for common actions in controllers
    /// </summary>
    public static class ControllersHelper
    {
        /// <summary>
        /// Maps each replicator key to a pair of a number and a display name. Every number in the
        /// table is a distinct power of two.
        /// </summary>
        public static readonly Dictionary<string, KeyValuePair<int, string>> ReplicatorsList = new Dictionary<string, KeyValuePair<int, string>>
        {
            {"AWSCloudReplicator", new KeyValuePair<int, string> (2, "Amazon S3 and Amazon Glacier")},
            {"BackBlazeReplicator", new KeyValuePair<int, string> (4, "Backblaze B2 Cloud Storage")},
            {"AzureReplicator", new KeyValuePair<int, string> (16, "Microsoft Azure Cloud Storage")},
            {"SimpleFileTransferReplicator", new KeyValuePair<int, string> (1, "Simple File Transfer")},
            {"S3CompatibleCloudReplicator", new KeyValuePair<int, string> (32, "Amazon S3 Compatible")},
            {"WasabiCloudReplicator", new KeyValuePair<int, string> (8, "Wasabi Hot Cloud Storage")},
            {"CloudianCloudReplicator", new KeyValuePair<int, string> (64, "Cloudian HyperStore")},
            {"ActiveScaleCloudReplicator", new KeyValuePair<int, string> (128, "Quantum ActiveScale")},
        };

        /// <summary>
        /// Returns instance of the ModelConverters <see cref="ModelConverters"/>
        /// </summary>
        /// <param name="replicator">Instance of cloud replicator <see cref="ICloudReplicator"/></param>
        /// <returns>Instance of ModelConverters <see cref="ModelConverters"/></returns>
        public static ModelConverters GetModelConverter(ICloudReplicator replicator)
        {
            // A null replicator skips every check and gets the base ModelConverters instead of an
            // exception.
            if (replicator != null)
            {
                // The checks compare exact runtime types, so a subclass of a listed replicator
                // gets the base ModelConverters, not its parent's converters.
                if (replicator.GetType() == typeof(AWSCloudReplicator))
                    return new AWSModelConverters();

                if (replicator.GetType() == typeof(SimpleFileTransferReplicator))
                    return new SimpleFileTransferConverters();

                if (replicator.GetType() == typeof(BackBlazeReplicator))
                    return new BackBlazeModelConverters();

                if (replicator.GetType() == typeof(AzureReplicator))
                    return new AzureModelConverter();

                if (replicator.GetType() == typeof(WasabiCloudReplicator))
                    return new WasabiModelConverters();

                if (replicator.GetType() == typeof(CloudianCloudReplicator))
                    return new CloudianModelConverters();

                if (replicator.GetType() == typeof(S3CompatibleCloudReplicator))
                    return new S3CompatibleModelConverters();

                if (replicator.GetType() == typeof(ActiveScaleCloudReplicator))
                    return new ActiveScaleModelConverters();
            }
            // Reached both for a null replicator and for any runtime type not listed above.
            return new ModelConverters();
        }

        /// <summary>
        /// Returns download job by id with real information about region, in case when replicator is AWSCloudReplicator
        /// </summary>
        /// <param name="replicator">Instance of cloud replicator <see cref="ICloudReplicator"/></param>
        /// <param name="id">Id of downloadjob</param>
        /// <returns>Returns download job by <see cref="DownloadJob"/>id with real information about region, in case when replicator is AWSCloudReplicator</returns>
        public static DownloadJob GetDownloadJob(ICloudReplicator replicator, int id)
        {
            // The replicator must be non-null because GetType is called on it directly. Only
            // AWSCloudReplicator loads the AWSDownloadJob entity type.
            if (replicator.GetType() == typeof(AWSCloudReplicator))
                return ControllerHelper.GetDownloadJobDependsOnReplicatorType<DataAccessLayer.Entities.AWS.AWSDownloadJob>(replicator, id);
            // Every other replicator, including types not listed anywhere in this class, is loaded
            // with the base DownloadJob entity type.
            return ControllerHelper.GetDownloadJobDependsOnReplicatorType<DataAccessLayer.Entities.DownloadJob>(replicator, id);
        }

        /// <summary>
        /// Returns ValidationParams instance for creation job
        /// </summary>
        /// <param name="replicator">Instance of cloud replicator <see cref="ICloudReplicator"/></param>
        /// <returns>ValidationParams instance for creation job <see cref="ValidationParamsBase"/></returns>
        public static ValidationParamsBase GetValidationParamsForJobCreation(ICloudReplicator replicator)
        {
            // The replicator must be non-null. AWSCloudReplicator and SimpleFileTransferReplicator
            // get preset flags from the private initializers below, the other listed types get
            // default instances, and unlisted types get ValidationParamsBase.
            if (replicator.GetType() == typeof(AWSCloudReplicator))
                return InitializeAWSValidationParameters();

            if (replicator.GetType() == typeof(SimpleFileTransferReplicator))
                return InitializeSimpleFileTransferValidationparameters();

            if (replicator.GetType() == typeof(BackBlazeReplicator))
                return new BackBlazeValidationParams();

            if (replicator.GetType() == typeof(AzureReplicator))
                return new AzureValidationParams();

            if (replicator.GetType() == typeof(WasabiCloudReplicator))
                return new WasabiValidationParameters();

            if (replicator.GetType() == typeof(CloudianCloudReplicator))
                return new CloudianValidationParameters();

            if (replicator.GetType() == typeof(ActiveScaleCloudReplicator))
                return new ActiveScaleValidationParameters();

            if (replicator.GetType() == typeof(S3CompatibleCloudReplicator))
                return new S3CompatibleValidationParameters();

            // Fallback for any replicator type without its own parameters class.
            return new ValidationParamsBase();
        }

        /// <summary>
        /// Returns ValidationParams instance for recovery download
        /// </summary>
        /// <param name="replicator">Instance of cloud replicator <see cref="ICloudReplicator"/></param>
        /// <returns>ValidationParams instance for recovery download <see cref="ValidationParamsBase"/></returns>
        public static ValidationParamsBase GetValidationParamsForRecoveryDownload(ICloudReplicator replicator)
        {
            // Gives the same mapping as GetValidationParamsForJobCreation. The last two checks are
            // in a different order, but each test is an exact type match, so the order does not
            // change any result.
            if (replicator.GetType() == typeof(AWSCloudReplicator))
                return InitializeAWSValidationParameters();

            if (replicator.GetType() == typeof(SimpleFileTransferReplicator))
                return InitializeSimpleFileTransferValidationparameters();

            if (replicator.GetType() == typeof(BackBlazeReplicator))
                return new BackBlazeValidationParams();

            if (replicator.GetType() == typeof(AzureReplicator))
                return new AzureValidationParams();

            if (replicator.GetType() == typeof(WasabiCloudReplicator))
                return new WasabiValidationParameters();

            if (replicator.GetType() == typeof(CloudianCloudReplicator))
                return new CloudianValidationParameters();

            if (replicator.GetType() == typeof(S3CompatibleCloudReplicator))
                return new S3CompatibleValidationParameters();

            if (replicator.GetType() == typeof(ActiveScaleCloudReplicator))
                return new ActiveScaleValidationParameters();

            return new ValidationParamsBase();
        }

        /// <summary>
        /// Return list of download models
        /// </summary>
        /// <typeparam name="TResult">Type of required models</typeparam>
        /// <param name="controller">Instance of <see cref="Controller"/></param>
        /// <param name="replicatorType">Type of replicator</param>
        /// <param name="downloads">List of download jobs <see cref="DownloadJob"/></param>
        /// <param name="converters">Instance of <see cref="ModelConverters"/></param>
        /// <returns>List of download models</returns>
        public static TResult GetDownloadModels<TResult>(Controller controller, Type replicatorType, List<DownloadJob> downloads, ModelConverters converters) where TResult : List<DownloadModel>
        {
            // A replicator type not handled here gets null, so callers must expect a null list.
            if (replicatorType == typeof (AWSCloudReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.AWS.AWSDownloadJob>(controller, downloads, converters);
            // The second type argument names the entity type for this replicator's jobs.
            // SimpleFileTransferReplicator uses the base DownloadJob itself.
            if (replicatorType == typeof (SimpleFileTransferReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.DownloadJob>(controller, downloads, converters);
            if (replicatorType == typeof (BackBlazeReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.BackBlaze.BackBlazeDownloadJob>(controller, downloads, converters);
            if (replicatorType == typeof (AzureReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.Azure.AzureDownloadJob>(controller, downloads, converters);
            if (replicatorType == typeof (WasabiCloudReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.Wasabi.WasabiDownloadJob>(controller, downloads, converters);
            if (replicatorType == typeof (CloudianCloudReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.Cloudian.CloudianDownloadJob>(controller, downloads, converters);
            if (replicatorType == typeof (ActiveScaleCloudReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.ActiveScale.ActiveScaleDownloadJob>(controller, downloads, converters);
            if (replicatorType == typeof (S3CompatibleCloudReplicator))
                return ControllerHelper.GetDownloadModelsGeneric<TResult, DataAccessLayer.Entities.S3Compatible.S3CompatibleDownloadJob>(controller, downloads, converters);
            return null;
        }

        /// <summary>
        /// Return download model
        /// </summary>
        /// <typeparam name="TResult">Type of required model</typeparam>
        /// <param name="controller">Instance of <see cref="Controller"/></param>
        /// <param name="replicatorType">Type of replicator</param>
        /// <param name="downloadJob">Download job <see cref="DownloadJob"/></param>
        /// <param name="converters">Instance of <see cref="ModelConverters"/></param>
        /// <returns>Download model</returns>
        public static TResult GetDownloadModel<TResult>(Controller controller, Type replicatorType, DownloadJob downloadJob, ModelConverters converters) where TResult : DownloadModel
        {
            // Each replicator maps to its own download-job entity type. An unlisted type gets null.
            if (replicatorType == typeof (AWSCloudReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.AWS.AWSDownloadJob>(controller, downloadJob, converters);
            // Same replicator-to-entity pairs as GetDownloadModels, but for a single job, with
            // TResult constrained to DownloadModel instead of a list.
            if (replicatorType == typeof (SimpleFileTransferReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.DownloadJob>(controller, downloadJob, converters);
            if (replicatorType == typeof (BackBlazeReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.BackBlaze.BackBlazeDownloadJob>(controller, downloadJob, converters);
            if (replicatorType == typeof (AzureReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.Azure.AzureDownloadJob>(controller, downloadJob, converters);
            if (replicatorType == typeof (WasabiCloudReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.Wasabi.WasabiDownloadJob>(controller, downloadJob, converters);
            if (replicatorType == typeof (CloudianCloudReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.Cloudian.CloudianDownloadJob>(controller, downloadJob, converters);
            if (replicatorType == typeof (S3CompatibleCloudReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.S3Compatible.S3CompatibleDownloadJob>(controller, downloadJob, converters);
            if (replicatorType == typeof (ActiveScaleCloudReplicator))
                return ControllerHelper.GetDownloadModelGeneric<TResult, DataAccessLayer.Entities.ActiveScale.ActiveScaleDownloadJob>(controller, downloadJob, converters);
            return null;
        }

        #region Validations

        /// <summary>
        /// Validates replicator. If replicator is null, throws exception
        /// </summary>
        /// <param name="replicator">Instance of <see cref="ICloudReplicator"/></param>
        /// <param name="replicatorName">name of replicator</param>
        public static void CheckReplicatorAndThrowErrorIfNotExist(ICloudReplicator replicator, string replicatorName)
        {
            // Only null counts as missing. replicatorName is used only in the message.
            if (replicator == null)
                throw new Exception($"No cloud replicator with name '{replicatorName}' was found");
        }

        /// <summary>
        /// Validates replicator. If replicator type doesn't equal to <typeparamref name="T"/>, throws exception
        /// </summary>
        /// <typeparam name="T">Expecting type of replicator</typeparam>
        /// <param name="replicator">Instance of <see cref="ICloudReplicator"/></param>
        public static void CheckReplicatorAndThrowErrorIfNotExist<T>(ICloudReplicator replicator)
        {
            // This is an exact type match, so an instance of a subclass of T is rejected as well.
            // A null replicator fails at GetType before this message is built.
            if (replicator.GetType() != typeof (T))
            {
                throw new Exception($"Incorrect cloud replicator.Available replicator: {typeof (T).Name}");
            }
        }

        /// <summary>
        /// Returns auth model for validation.
        /// </summary>
        /// <param name="validationBase">Input validation model.<see cref="ValidationInputModelBase"/></param>
        /// <returns>Instance of auth model<see cref="AuthModelBase"/></returns>
        public static AuthModelBase GetAuthModelByValidationInputModel(ValidationInputModelBase validationBase)
        {
            // The checks use 'is', so a subclass of a listed input model matches the first of its
            // base types tested here, and the order of the checks decides which auth model it
            // gets.
            if (validationBase is AWSValidationInputModel)
            {
                AWSValidationInputModel inputModel = validationBase as AWSValidationInputModel;
                // The short model, without bucket and region, comes back only when both Bucket and
                // Region are null or empty. For example, Bucket "b" with an empty Region still
                // yields the full AWSAuthModel, with an empty LoginRegion.
                if (string.IsNullOrEmpty(inputModel.Bucket) && string.IsNullOrEmpty(inputModel.Region))
                {
                    return new AWSAuthModelShort
                    {
                        AccessKey = inputModel.AccessKey,
                        SecretKey = inputModel.SecretKey,
                        ServiceUrl = inputModel.ServiceURL
                    };
                }
                return new AWSAuthModel
                {
                    AccessKey = inputModel.AccessKey,
                    SecretKey = inputModel.SecretKey,
                    Bucket = inputModel.Bucket,
                    LoginRegion = inputModel.Region,
                    ServiceUrl = inputModel.ServiceURL,
                };
            }
            if (validationBase is SimpleFileTransferValidationInputModel)
            {
                SimpleFileTransferValidationInputModel inputModel = validationBase as SimpleFileTransferValidationInputModel;
                return new SimpleFileTransferAuthModel
                {
                    Login = inputModel.Login,
                    Password = inputModel.Password,
                    DiskMarkTxt = inputModel.DiskMarkTxt,
                    DiskMarkGuid = inputModel.DiskMarkGuid,
                    FilePath = inputModel.FilePath
                };
            }
            if (validationBase is BackBlazeValidationInputModel)
            {
                BackBlazeValidationInputModel inputModel = validationBase as BackBlazeValidationInputModel;
                return new BackBlazeAuthModel
                {
                    AccountID = inputModel.AccountID,
                    ApplicationKey = inputModel.ApplicationKey,
                    BucketName = inputModel.BucketName
                };
            }
            if (validationBase is AzureValidationInputModel)
            {
                AzureValidationInputModel inputModel = validationBase as AzureValidationInputModel;
                return new AzureAuthModel
                {
                    ContainerName = inputModel.ContainerName,
                    AccountKey = inputModel.AccountKey,
                    AccountName = inputModel.AccountName,
                    LoginRegion = inputModel.Region
                };
            }
            if (validationBase is WasabiValidationInputModel)
            {
                WasabiValidationInputModel inputModel = validationBase as WasabiValidationInputModel;
                return new WasabiAuthModel
                {
                    AccessKey = inputModel.AccessKey,
                    SecretKey = inputModel.SecretKey,
                    Bucket = inputModel.Bucket,
                    LoginRegion = inputModel.Region,
                    ServiceUrl = inputModel.ServiceURL
                };
            }
            if (validationBase is CloudianValidationInputModel)
            {
                CloudianValidationInputModel inputModel = validationBase as CloudianValidationInputModel;
                return new Common.Models.Cloudian.CloudianAuthModel
                {
                    AccessKey = inputModel.AccessKey,
                    SecretKey = inputModel.SecretKey,
                    Bucket = inputModel.Bucket,
                    LoginRegion = inputModel.Region,
                    ServiceUrl = inputModel.ServiceURL
                };
            }
            if (validationBase is ActiveScaleValidationInputModel)
            {
                ActiveScaleValidationInputModel inputModel = validationBase as ActiveScaleValidationInputModel;
                return new ActiveScaleAuthModel
                {
                    AccessKey = inputModel.AccessKey,
                    SecretKey = inputModel.SecretKey,
                    Bucket = inputModel.Bucket,
                    LoginRegion = inputModel.Region,
                    ServiceUrl = inputModel.ServiceURL
                };
            }
            if (validationBase is S3CompatibleValidationInputModel)
            {
                S3CompatibleValidationInputModel inputModel = validationBase as S3CompatibleValidationInputModel;
                // Of all the auth models built here, only this one also carries SignatureVersion.
                return new S3CompatibleAuthModel
                {
                    AccessKey = inputModel.AccessKey,
                    SecretKey = inputModel.SecretKey,
                    Bucket = inputModel.Bucket,
                    LoginRegion = inputModel.Region,
                    ServiceUrl = inputModel.ServiceURL,
                    SignatureVersion = inputModel.SignatureVersion
                };
            }
            // Reached for any input model type not handled above. The message names its runtime
            // type.
            throw new Exception("Invalid validation input parameters type: " + validationBase.GetType().Name);
        }

        /// <summary>
        /// Checks modelstate and throw argument exception in case model state isn't valid
        /// </summary>
        /// <param name="modelState">Instance of <see cref="ModelStateDictionary"/></param>
        public static void ValidateModelStateAndThrow(ModelStateDictionary modelState)
        {
            var builder = new StringBuilder();
            // A valid model state returns without doing anything.
            if (!modelState.IsValid)
            {
                foreach (var modelParam in modelState.Values)
                {
                    // Only entries marked Invalid add text to the message. Entries in any other
                    // validation state are ignored.
                    if (modelParam.ValidationState == ModelValidationState.Invalid)
                    {
                        var errorsMessage = new List<string>();

                        // Exception messages are preferred. If any error on the entry carries an
                        // exception, only those messages are used and that entry's plain
                        // ErrorMessage texts are dropped; otherwise every ErrorMessage is used.
                        var exceptions = modelParam.Errors.Where(s => s.Exception != null).Select(s => s.Exception.Message).ToList();

                        errorsMessage = exceptions.Any() ? exceptions : modelParam.Errors.Select(s => s.ErrorMessage).ToList();

                        // Each entry's messages go through IEnumerableToString with ", ". This
                        // code adds no separator between the texts of different entries.
                        builder.Append(errorsMessage.IEnumerableToString(", "));
                    }
                }
                // The exception is thrown whenever IsValid is false. Its message can therefore be
                // empty if no entry is marked Invalid, for example when entries are still
                // Unvalidated.
                throw new ArgumentException(builder.ToString());
            }
        }

        #endregion Validations

        /// <summary>
        /// Generates ValidationParams for AWS
        /// </summary>
        /// <returns>Returns ValidationParams for AWS</returns>
        private static AWSValidationParams InitializeAWSValidationParameters()
        {
            // Both job creation and recovery download call this, so both allow rules in the
            // bucket.
            return new AWSValidationParams() { AllowRulesInBucket = true };
        }

        /// <summary>
        /// Generates ValidationParams for SimpleFileTransfer replicator
        /// </summary>
        /// <returns>Returns ValidationParams for SimpleFileTransfer replicator</returns>
        private static SimpleFileTransferValidationParams InitializeSimpleFileTransferValidationparameters()
        {
            // Both job creation and recovery download call this, so neither validates for file
            // browsing.
            return new SimpleFileTransferValidationParams() { ValidateForFileBrowsing = false };
        }

        #region Logging request

        /// <summary>
        /// Logs request line, headers and body with secret values hidden
        /// </summary>
        /// <param name="logger">Instance of Ilogger</param>
        /// <param name="httpRequest">Instance of HttpRequest</param>
        public static void LogRequestInformation(ILog logger, Microsoft.AspNetCore.Http.HttpRequest httpRequest)
        {
            // All the work runs inside this try, so a failure while building the log becomes a
            // single error entry and never reaches the request.
            try
            {
                // These are lower-case fragments matched anywhere in a lowercased header name or
                // body piece. For example, a header "X-AccessKey-Id" contains "accesskey" and is
                // masked.
                var secretListObject = new List<string> { "accesskey", "secretkey", "password", "applicationkey", "accountkey", "authorization" };
                string secretHiddenPattern = "*******";

                var host = string.Empty;
                var path = string.Empty;
                var builder = new StringBuilder();
                if (httpRequest.Host.HasValue)
                    host = httpRequest.Host.Value;
                if (httpRequest.Path.HasValue)
                    path = httpRequest.Path.Value;
                var requestHeader = $"{httpRequest.Method} {httpRequest.Scheme}://{host}{path} {httpRequest.Protocol}";

                var headers = httpRequest.Headers;
                builder.Append("Current request information:");
                builder.AppendLine();
                builder.AppendLine(requestHeader);
                foreach (var header in headers)
                {
                    // Only header names are matched. A header "Authorization: Bearer x" is logged
                    // as "Authorization : *******", while every other header is logged with its
                    // full value.
                    builder.AppendLine(secretListObject.Any(s => header.Key.ToLower().Contains(s.ToLower()))
                                            ? $"{header.Key} : {secretHiddenPattern}"
                                            : $"{header.Key} : {header.Value}");
                }

                // Request body needs to enable buffering, because stream can read only one time
                if (httpRequest.Body != null)
                {
                    // A non-seekable body is replaced by a buffered one, with 30720 passed as the
                    // buffer threshold. That buffering is what makes it possible to set Position
                    // here and below.
                    if (!httpRequest.Body.CanSeek)
                    {
                        httpRequest.EnableRewind(30720);
                    }
                    httpRequest.Body.Position = 0;
                    // The arguments are UTF-8 with byte-order-mark detection, a 1024-character
                    // buffer and leaveOpen true. leaveOpen keeps the body stream open after the
                    // reader is disposed, so the action can still use it.
                    using (var reader = new System.IO.StreamReader(httpRequest.Body, Encoding.UTF8, true, 1024, true))
                    {
                        var body = reader.ReadToEnd();
                        var modifiedArray = ReplaceValuesOfSecretKeysInText(body, secretListObject, secretHiddenPattern);
                        builder.AppendLine(modifiedArray);
                    }
                    // Rewinding a second time lets model binding read the body from its start
                    // after logging.
                    httpRequest.Body.Position = 0;
                }
                // The whole entry is written only at debug level.
                logger.LogDebug(builder.ToString());
            }
            catch (Exception sendLogException)
            {
                logger.LogError($"Error while logging request headers occured: {sendLogException.Message}");
            }
        }

        /// <summary>
        /// Replaces values of given secret keys in specified text
        /// </summary>
        /// <param name="text">Target text in which values will be replaced</param>
        /// <param name="listOfSecretkeys">List of secret keys to replace values of</param>
        /// <param name="secretkeysNewValue">New value for secret keys</param>
        /// <returns>Returns string with replaced values of specified secret keys</returns>
        private static string ReplaceValuesOfSecretKeysInText(string text, List<string> listOfSecretkeys, string secretkeysNewValue)
        {
            var builder = new StringBuilder();
            // Splits the body on commas and treats each piece as one key-value pair. The pieces
            // are appended back with no comma between them, so the logged text has its commas
            // removed.
            string[] lines = text.Split(',');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];   
                // A piece is masked when a secret fragment appears anywhere in it, in either the
                // key or the value.
                if (listOfSecretkeys.Any(s => line.ToLower().Contains(s.ToLower())))
                {
                    // Only the text between the first and second colon is taken as the value, and
                    // anything after a second colon is dropped. A matching piece with no colon
                    // makes index 1 throw, which the caller's catch turns into an error log.
                    var foundValues = line.Split(":")[1];
                    // The greedy pattern spans from the first quote to the last one in the value.
                    // For example, "secretKey":"abc" becomes "secretKey":*******.
                    var regex = new Regex("\".*\"", RegexOptions.IgnoreCase);
                    var result = regex.Replace(foundValues, secretkeysNewValue);
                    // The assignment into the temporary Split array only yields result. The new
                    // piece is the key part, a colon and the masked value.
                    var modifiedLine = line.Split(":")[0] + ":" + (line.Split(":")[1] = result);
                    builder.Append(modifiedLine);
                }
                else
                {
                    builder.Append(line);
                }
            }
            return builder.ToString();
        }

        #endregion
    }
}
