/*
 * Serves as the shared base for validating S3-compatible credentials and for reporting service
 * details. The public ValidateCredentialsAndThrow checks that the generic credentials and
 * parameters are of the provider's types, unpacks them into plain values and hands them to the
 * provider's own ValidateCredentialsAndThrow. Region lists come from the provider's
 * RegionEndpointManager, with its default region flagged. The version, the database version and
 * the uptime are read again on each access.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using DataAccessLayer;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace S3GenericCloudReplicatorLogic.Managers
{
    public abstract class S3ValidationManager<TS3AuthModel, TS3Validationparams> : IS3ValidationManager
        where TS3AuthModel : S3AuthModelBase
        where TS3Validationparams : S3ValidationParams
    {
        /// <summary>
        /// Set once in the constructor from local time; Uptime subtracts it from the current local
        /// time on each read.
        /// </summary>
        protected DateTime startTime;
        protected abstract IRegionEndpointManager RegionEndpointManager { get; set; }

        #region Abstract methods

        public abstract Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials);
        /// <summary>
        /// Provider-specific check on plain values. Callers reach it through the public overload,
        /// which passes the parameters' AllowRulesInBucket as allowBucketRules.
        /// </summary>
        protected abstract void ValidateCredentialsAndThrow(string accessKey, string secretKey, string region,
            string bucket, string serviceURL, bool allowBucketRules, string signatureVersion);

        #endregion

        #region Properties

        public string DatabaseVersion => DataAccessLayer.DALHelper.GetDatabaseVersion().ToString();
        /// <summary>
        /// Read from the entry assembly's informational version attribute on every access.
        /// </summary>
        public string Version => Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        public TimeSpan Uptime => DateTime.Now - startTime;
        public ILog Logger { get; set; }
        protected IConfiguration Configuration { get; set; }

        #endregion

        #region Constructors

        protected S3ValidationManager(ILog logger, IConfiguration configuration)
        {
            Logger = logger;
            Configuration = configuration;
            startTime = DateTime.Now;
        }

        #endregion


        #region Implementation of IValidationManager

        /// <summary>
        /// Credentials are checked before parameters, so a wrong credential type is reported even
        /// when the parameters are wrong too. Each mismatch throws an Exception that names the
        /// expected type and the type found.
        /// </summary>
        public void ValidateCredentialsAndThrow(AuthModelBase credentials, ValidationParamsBase validationParams, ILog log)
        {
            if (credentials is TS3AuthModel)
            {
                if (validationParams is TS3Validationparams)
                {
                    var specificCredentials = (TS3AuthModel)credentials;
                    var specificValidationParams = (TS3Validationparams)validationParams;
                    ValidateCredentialsAndThrow(specificCredentials.AccessKey, specificCredentials.SecretKey,
                        specificCredentials.LoginRegion, specificCredentials.Bucket, specificCredentials.ServiceUrl,
                        specificValidationParams.AllowRulesInBucket, specificCredentials.SignatureVersion);
                }
                else
                {
                    throw new Exception("Expecting validation params of type " + typeof(TS3Validationparams).Name +
                                        ", but found " + validationParams.GetType().Name);
                }
            }
            else
            {
                throw new Exception("Expecting credentials of type " + typeof(TS3AuthModel).Name +
                                    ", but found " + credentials.GetType().Name);
            }
        }

        /// <summary>
        /// Every endpoint starts with IsDefault false. The one whose SystemName equals the default
        /// region's is then flagged and relabelled, so a display name X becomes "US Standard (X)".
        /// If no endpoint matches, none is flagged. Derived classes may override this.
        /// </summary>
        public virtual List<EndpointRegionModel> GetEndpointRegions()
        {
            var regions = RegionEndpointManager.RegionEndpoints
                .Select(r => new EndpointRegionModel
                    {
                        Name = r.SystemName,
                        DisplayName = r.DisplayName,
                        IsDefault = false
                    })
                .ToList();
            var defaultRegion = RegionEndpointManager.GetDefaultRegion();
            var standardRegion = regions.FirstOrDefault(r => r.Name == defaultRegion.SystemName);
            if (standardRegion != null)
            {
                standardRegion.IsDefault = true;
                standardRegion.DisplayName = "US Standard (" + standardRegion.DisplayName + ")";
            }
            return regions;
        }

        public List<string> GetS3Regions()
        {
            // Reads the region list from S3Helper, independent of RegionEndpointManager.
            return S3Helper.GetAllS3Regions();
        }
        #endregion
    }
}
