/*
 * Builds a provider-specific authentication model from HTTP request headers during ASP.NET Core
 * model binding. BindModelAsync gets the replicator name from ControllerModelsHelper, looks it up
 * in modelProcessors, and runs the matching static handler with the binding context and the
 * current request. Each handler reads its own set of headers, builds one model, stores it as a
 * successful Result and sets ModelName to a type name. A null context throws; any other exception
 * raised while finding or running a handler is recorded in ModelState instead of escaping the
 * binder.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using Common.Models;
using Common.Models.Azure;
using Common.Models.SimpleFileTransfer;
using Common.Models.BackBlaze;
using Common.Models.AWS;
using Common.Models.Wasabi;
using Common.Models.Cloudian;
using Common.Models.ActiveScale;
using Common.Models.S3Compatible;

namespace CloudReplicatorServiceConsoleHost.Binders
{
    /// <summary>
    /// Holds no per-request state; the only field is the name-to-handler table, which each instance
    /// builds for itself.
    /// </summary>
    public class AuthModelBinder : IModelBinder
    {
        /// <summary>
        /// Keys must equal the replicator name exactly, because the dictionary uses the default
        /// case-sensitive comparer. A replicator with no entry here is reported by BindModelAsync
        /// as a model error.
        /// </summary>
        private Dictionary<string, Func<ModelBindingContext, HttpRequest, Task>> modelProcessors = new Dictionary<string, Func<ModelBindingContext, HttpRequest, Task>>() {
            { "SimpleFileTransferReplicator", ProcessSFT },
            { "AWSCloudReplicator", ProcessAWS },
            { "BackBlazeReplicator", ProcessBackBlaze },
            { "AzureReplicator", ProcessAzure },
            { "WasabiCloudReplicator", ProcessWasabi },
            { "CloudianCloudReplicator", ProcessCloudian },
            { "ActiveScaleCloudReplicator", ProcessActiveScale },
            { "S3CompatibleCloudReplicator", ProcessS3Compatible }
        };

        /// <summary>
        /// Follows the same short-or-full pattern as the other S3-style handlers, and also reads a
        /// signature-version header that it copies into both model variants.
        /// </summary>
        private static Task ProcessS3Compatible(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues Bucket = request.Headers["x-s3compatible-bucketName"];
            StringValues LoginRegion = request.Headers["x-s3compatible-loginRegion"];
            StringValues AccessKey = request.Headers["x-s3compatible-accessKey"];
            StringValues SecretKey = request.Headers["x-s3compatible-secretKey"];
            StringValues SignatureVersion = request.Headers["x-s3compatible-signatureVersion"];
            // This unprefixed service URL header is shared by every S3-style handler. ASP.NET Core
            // matches header names case-insensitively, so the mixed casing in these names does not
            // matter.
            StringValues ServiceUrl = request.Headers["x-serviceURL"];

            AuthModelBase auth;


            // A missing header gives an empty StringValues, which converts to a null string. The
            // short model is chosen only when both bucket and region are empty. For example,
            // bucket "b1" with no region header still produces the full model with an empty
            // LoginRegion.
            if (string.IsNullOrEmpty(Bucket) && string.IsNullOrEmpty(LoginRegion))
            {
                S3CompatibleAuthModelShort authShort = new S3CompatibleAuthModelShort();
                authShort.AccessKey = AccessKey;
                authShort.SecretKey = SecretKey;
                authShort.ServiceUrl = ServiceUrl;
                authShort.SignatureVersion = SignatureVersion;
                auth = authShort;
                bindingContext.Result = ModelBindingResult.Success(auth);
                // ModelName is set to the concrete variant's type name, so it shows which of the
                // two models was produced.
                bindingContext.ModelName = typeof(S3CompatibleAuthModelShort).Name;
                return Task.CompletedTask;
            }


            // The full model carries bucket and region as given, even when only one of them is
            // present.
            auth = new S3CompatibleAuthModel()
            {
                Bucket = Bucket,
                LoginRegion = LoginRegion,
                AccessKey = AccessKey,
                SecretKey = SecretKey,
                ServiceUrl = ServiceUrl,
                SignatureVersion = SignatureVersion
            };

            bindingContext.Result = ModelBindingResult.Success(auth);
            bindingContext.ModelName = typeof(S3CompatibleAuthModel).Name;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Same shape as the S3-compatible handler but without a signature version, and with
        /// headers using the "x-activescale-" prefix.
        /// </summary>
        private static Task ProcessActiveScale(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues Bucket = request.Headers["x-activescale-bucketName"];
            StringValues LoginRegion = request.Headers["x-activescale-loginRegion"];
            StringValues AccessKey = request.Headers["x-activescale-accessKey"];
            StringValues SecretKey = request.Headers["x-activescale-secretKey"];
            StringValues ServiceUrl = request.Headers["x-serviceURL"];

            AuthModelBase auth;


            // Falls back to the short model only when both bucket and region headers are absent or
            // empty.
            if (string.IsNullOrEmpty(Bucket) && string.IsNullOrEmpty(LoginRegion))
            {
                ActiveScaleAuthModelShort authShort = new ActiveScaleAuthModelShort();
                authShort.AccessKey = AccessKey;
                authShort.SecretKey = SecretKey;
                authShort.ServiceUrl = ServiceUrl;
                auth = authShort;
                bindingContext.Result = ModelBindingResult.Success(auth);
                bindingContext.ModelName = typeof(ActiveScaleAuthModelShort).Name;
                return Task.CompletedTask;
            }


            auth = new ActiveScaleAuthModel()
            {
                Bucket = Bucket,
                LoginRegion = LoginRegion,
                AccessKey = AccessKey,
                SecretKey = SecretKey,
                ServiceUrl = ServiceUrl,
            };

            bindingContext.Result = ModelBindingResult.Success(auth);
            bindingContext.ModelName = typeof(ActiveScaleAuthModel).Name;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Same short-or-full pattern, reading headers with the "x-cloudian-" prefix plus the
        /// shared service URL.
        /// </summary>
        private static Task ProcessCloudian(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues Bucket = request.Headers["x-cloudian-bucketName"];
            StringValues LoginRegion = request.Headers["x-cloudian-loginRegion"];
            StringValues AccessKey = request.Headers["x-cloudian-accessKey"];
            StringValues SecretKey = request.Headers["x-cloudian-secretKey"];
            StringValues ServiceUrl = request.Headers["x-serviceURL"];

            AuthModelBase auth;


            // Both values must be empty for the short variant; one present value selects the full
            // model.
            if (string.IsNullOrEmpty(Bucket) && string.IsNullOrEmpty(LoginRegion))
            {
                CloudianAuthModelShort authShort = new CloudianAuthModelShort();
                authShort.AccessKey = AccessKey;
                authShort.SecretKey = SecretKey;
                authShort.ServiceUrl = ServiceUrl;
                auth = authShort;
                bindingContext.Result = ModelBindingResult.Success(auth);
                bindingContext.ModelName = typeof(CloudianAuthModelShort).Name;
                return Task.CompletedTask;
            }


            auth = new CloudianAuthModel()
            {
                Bucket = Bucket,
                LoginRegion = LoginRegion,
                AccessKey = AccessKey,
                SecretKey = SecretKey,
                ServiceUrl = ServiceUrl,
            };

            bindingContext.Result = ModelBindingResult.Success(auth);
            bindingContext.ModelName = typeof(CloudianAuthModel).Name;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Same short-or-full pattern, reading headers with the "x-wasabi-" prefix plus the shared
        /// service URL.
        /// </summary>
        private static Task ProcessWasabi(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues Bucket = request.Headers["x-wasabi-bucketName"];
            StringValues LoginRegion = request.Headers["x-wasabi-loginRegion"];
            StringValues AccessKey = request.Headers["x-wasabi-accessKey"];
            StringValues SecretKey = request.Headers["x-wasabi-secretKey"];
            StringValues ServiceUrl = request.Headers["x-serviceURL"];

            AuthModelBase auth;


            if (string.IsNullOrEmpty(Bucket) && string.IsNullOrEmpty(LoginRegion))
            {
                WasabiAuthModelShort authShort = new WasabiAuthModelShort();
                authShort.AccessKey = AccessKey;
                authShort.SecretKey = SecretKey;
                authShort.ServiceUrl = ServiceUrl;
                auth = authShort;
                bindingContext.Result = ModelBindingResult.Success(auth);
                bindingContext.ModelName = typeof(WasabiAuthModelShort).Name;
                return Task.CompletedTask;
            }


            auth = new WasabiAuthModel()
            {
                Bucket = Bucket,
                LoginRegion = LoginRegion,
                AccessKey = AccessKey,
                SecretKey = SecretKey,
                ServiceUrl = ServiceUrl,
            };

            bindingContext.Result = ModelBindingResult.Success(auth);
            bindingContext.ModelName = typeof(WasabiAuthModel).Name;
            return Task.CompletedTask;
        }

        #region Methods
        /// <summary>
        /// Entry point called by MVC. It sets Result through a handler, or leaves Result untouched
        /// and records a model error.
        /// </summary>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // This check sits outside the try block, so a null context propagates to the caller
            // instead of becoming a model error.
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            try
            {
                // Runs inside the try block, so a failure to work out the replicator name also
                // ends up in ModelState.
                string replicatorName = ReplicatorCommon.ControllerModels.ControllerModelsHelper.GetReplicatorNameFromModelMediaModelState(bindingContext);
                HttpRequest request = bindingContext.HttpContext.Request;
                if (modelProcessors.TryGetValue(replicatorName, out Func<ModelBindingContext, HttpRequest, Task> value))
                {
                    // Every handler runs synchronously and returns a completed task, so anything
                    // it throws is caught by the catch below.
                    return value(bindingContext, request);
                }

                // Thrown deliberately so that an unknown name is reported through the same catch
                // path as other failures.
                throw new ArgumentException("No suitable models processors found for " + replicatorName);
            }
            catch (Exception e)
            {
                // The error is keyed by whatever ModelName is at this point. Result is not set, so
                // this binder supplies no model for the action.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, e, bindingContext.ModelMetadata);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Azure has no short variant and reads no service URL; it always builds the full model and
        /// parses two tier-day counts.
        /// </summary>
        private static Task ProcessAzure(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues Container = request.Headers["x-azure-containername"];
            StringValues Account = request.Headers["x-azure-accountname"];
            StringValues Key = request.Headers["x-azure-accountkey"];
            StringValues LoginRegion = request.Headers["x-azure-loginregion"];

            // A missing, non-numeric or multi-valued header gives 0 days. For example, "30" gives
            // 30, while "abc" or two joined values such as "7,14" give 0.
            if (!int.TryParse(request.Headers["x-azure-daysfromhottocool"], out int coolTierDays))
                coolTierDays = 0;

            if (!int.TryParse(request.Headers["x-azure-daysfromcooltoarchive"], out int archiveTierDays))
                archiveTierDays = 0;

            AzureAuthModel auth = new AzureAuthModel()
            {
                AccountName = Account,
                AccountKey = Key,
                ContainerName = Container,
                LoginRegion = LoginRegion,
                DaysFromHotToCool = coolTierDays,
                DaysFromCoolToArchive = archiveTierDays
            };

            bindingContext.Result = ModelBindingResult.Success(auth);
            bindingContext.ModelName = typeof(AzureAuthModel).Name;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Same short-or-full pattern, reading headers with the "x-aws-" prefix plus the shared
        /// service URL.
        /// </summary>
        private static Task ProcessAWS(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues Bucket = request.Headers["x-aws-bucketName"];
            StringValues LoginRegion = request.Headers["x-aws-loginRegion"];
            StringValues AccessKey = request.Headers["x-aws-accessKey"];
            StringValues SecretKey = request.Headers["x-aws-secretKey"];
            StringValues ServiceUrl = request.Headers["x-serviceURL"];

            AuthModelBase auth;


            // Missing bucket and region together select AWSAuthModelShort, which holds only the
            // keys and the service URL.
            if (string.IsNullOrEmpty(Bucket) && string.IsNullOrEmpty(LoginRegion))
            {
                AWSAuthModelShort authShort = new AWSAuthModelShort();
                authShort.AccessKey = AccessKey;
                authShort.SecretKey = SecretKey;
                authShort.ServiceUrl = ServiceUrl;
                auth = authShort;
                bindingContext.Result = ModelBindingResult.Success(auth);
                bindingContext.ModelName = typeof(AWSAuthModelShort).Name;
                return Task.CompletedTask;
            }


            auth = new AWSAuthModel()
            {
                Bucket = Bucket,
                LoginRegion = LoginRegion,
                AccessKey = AccessKey,
                SecretKey = SecretKey,
                ServiceUrl = ServiceUrl,
            };

            bindingContext.Result = ModelBindingResult.Success(auth);
            bindingContext.ModelName = typeof(AWSAuthModel).Name;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the file-transfer model from login, password, storage path and disk-mark headers,
        /// always leaving DiskMarkTxt empty.
        /// </summary>
        private static Task ProcessSFT(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues Login = request.Headers["x-sft-login"];
            StringValues Password = request.Headers["x-sft-password"];
            StringValues FilePath = request.Headers["x-sft-filestoragepath"];
            StringValues DiskMark = request.Headers["x-sft-diskmarkguid"];

            SimpleFileTransferAuthModel auth = new SimpleFileTransferAuthModel()
            {
                Login = Login,
                Password = Password,
                DiskMarkTxt = string.Empty,
                DiskMarkGuid = DiskMark,
                FilePath = FilePath

            };


            bindingContext.Result = ModelBindingResult.Success(auth);
            // This handler and ProcessBackBlaze set ModelName to the base type's name rather than
            // the concrete model's name.
            bindingContext.ModelName = typeof(AuthModelBase).Name;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Reads headers with the "x-blackblaze-" prefix and always builds the full model, with no
        /// short variant and no service URL.
        /// </summary>
        private static Task ProcessBackBlaze(ModelBindingContext bindingContext, HttpRequest request)
        {
            StringValues accountID = request.Headers["x-blackblaze-accountid"];
            StringValues applicationKey = request.Headers["x-blackblaze-applicationkey"];
            StringValues bucket = request.Headers["x-blackblaze-bucket"];

            BackBlazeAuthModel auth = new BackBlazeAuthModel()
            {
                AccountID = accountID,
                ApplicationKey = applicationKey,
                BucketName = bucket
            };

            bindingContext.Result = ModelBindingResult.Success(auth);
            bindingContext.ModelName = typeof(AuthModelBase).Name;
            return Task.CompletedTask;
        }
        #endregion
    }
}
