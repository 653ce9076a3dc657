/*
 * Lists the files in a cloud for one replicator. The constructor looks up that replicator's
 * validation manager and low-level browser by name. Each listing method checks that the incoming
 * credentials are the subclass's TCredentials, casts them, hands them with the browsing parameters
 * to the low-level browser, and logs each key it finds. GetItemsInCloud validates the credentials
 * and then delegates to GetItemsInCloudSafe, which logs failures, swallows them and returns an
 * empty list. GetItemsInCloudByPrefix logs failures and rethrows them. Subclasses supply the
 * validation parameters and decide how errors are logged.
 */
using Common.Interfaces;
using Common.Models;
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ReplicatorCommon.Generic
{
    /// <summary>
    /// Class that represents generic functionality for replicator service
    /// </summary>
    /// <typeparam name="TCredentials">Type of credentials class</typeparam>
    /// <typeparam name="TBrowsingParams">Type of browsing params</typeparam>
    public abstract class GenericReplicationItemBrowser<TCredentials, TBrowsingParams> : IReplicationItemsBrowser
        where TCredentials : AuthModelBase
        where TBrowsingParams : BrowsingParametersModel
    {
        protected Common.Interfaces.ILog log;
        protected IBrowserLowLevel browserLowLevel;
        protected IValidationManager validationManager;

        /// <summary>
        /// Both services are looked up with the same replicatorName, so validation and listing go
        /// to the same replicator's implementations.
        /// </summary>
        protected GenericReplicationItemBrowser(ICloudReplicatorResolver resolver, ILog logger, string replicatorName)
        {
            log = logger;
            this.validationManager = resolver.GetServiceByName<IValidationManager>(replicatorName);
            this.browserLowLevel = resolver.GetServiceByName<IBrowserLowLevel>(replicatorName);
        }

        #region Private methods

        /// <summary>
        /// Print file metainfo to log
        /// </summary>
        /// <param name="items"></param>
        protected virtual void PrintItemsToLog(List<BaseCloudReplicationItemInfo> items)
        {
            // Writes a count line followed by one line per key name, or a single line when the
            // list is empty; for 3 items that is four log lines.
            if (items.Any())
            {
                log.LogInfo($"Found items. Items count: {items.Count}");
                foreach (var item in items)
                {
                    log.LogInfo(item.KeyName);
                }
            }
            else
            {
                log.LogInfo($"No any items were found.");
            }
        }

        /// <summary>
        /// Create parameters that are required for service validation
        /// </summary>
        /// <returns>Validation parameters</returns>
        protected abstract ValidationParamsBase CreateValidationParams();
        #endregion

        #region Browsing methods
        public Task<List<BaseCloudReplicationItemInfo>> GetItemsInCloud(AuthModelBase credentialsBase, BrowsingParametersModel browsingParametersBase)
        {
            try
            {
                // This try covers only the type check, the casts and credential validation; any
                // failure inside GetItemsInCloudSafe is swallowed there and never reaches this
                // catch.
                if (!(credentialsBase is TCredentials))
                {
                    throw new Exception($"Invalid credentials type. Expecting {typeof(TCredentials).Name}");
                }
                TCredentials credentials = (TCredentials)credentialsBase;
                // A direct cast, so browsing parameters of another type raise
                // InvalidCastException, which is logged and rethrown below.
                TBrowsingParams browsingParams = (TBrowsingParams)browsingParametersBase;
                // Validation runs before listing, so invalid credentials throw here and no listing
                // request is made.
                validationManager.ValidateCredentialsAndThrow(credentials, CreateValidationParams(), log);

                // The Safe variant repeats the type check on the already-cast values, and its task
                // is returned without being awaited.
                return GetItemsInCloudSafe(credentials, browsingParams);
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Method for getting cloud files
        /// </summary>
        public async Task<List<BaseCloudReplicationItemInfo>> GetItemsInCloudSafe(AuthModelBase credentialsBase, BrowsingParametersModel browsingParametersBase)
        {
            // Starts as an empty list, so a failure before the low-level call completes returns an
            // empty list rather than null.
            List<BaseCloudReplicationItemInfo> cloudItems = new List<BaseCloudReplicationItemInfo>();
            try
            {
                if (!(credentialsBase is TCredentials))
                {
                    throw new Exception($"Invalid credentials type. Expecting {typeof(TCredentials).Name}");
                }
                TCredentials credentials = (TCredentials)credentialsBase;
                TBrowsingParams browsingParams = (TBrowsingParams)browsingParametersBase;

                this.log.LogInfo($"Getting items from cloud. Params: prefix - {browsingParams.Prefix}, startfrom - {browsingParams.StartFromKey}, maxNumberOfFiles - {browsingParams.MaxNumberOfKeysInResponse}");
                cloudItems = await this.browserLowLevel.GetListOfFilesInCloudAsync(credentials, browsingParams, System.Threading.CancellationToken.None);


                //Print to log all found items
                PrintItemsToLog(cloudItems);
            }
            catch (Exception ex)
            {
                // Every error ends here, including a wrong credentials type, so the caller gets
                // the same empty list it would get from an empty cloud.
                LogError(ex);
                //Not throw the error because there is no need in breaking other api calls
            }

            return cloudItems;
        }

        /// <summary>
        /// Method for getting cloud files by prefix
        /// </summary>
        public async Task<List<BaseCloudReplicationItemInfo>> GetItemsInCloudByPrefix(AuthModelBase credentialsBase, string prefix)
        {
            List<BaseCloudReplicationItemInfo> cloudItems = new List<BaseCloudReplicationItemInfo>();
            try
            {
                if (!(credentialsBase is TCredentials))
                {
                    throw new Exception($"Invalid credentials type. Expecting {typeof(TCredentials).Name}");
                }
                TCredentials credentials = (TCredentials)credentialsBase;

                this.log.LogInfo($"Getting items from cloud by prefix {prefix}");
                // Only the prefix and a MaxNumberOfKeysInResponse of 0 are set; the other fields
                // keep the defaults of BrowsingParametersModel, and how 0 is treated is up to the
                // low-level browser.
                BrowsingParametersModel browsingParams = new BrowsingParametersModel { Prefix = prefix, MaxNumberOfKeysInResponse = 0 };
                cloudItems = await this.browserLowLevel.GetListOfFilesInCloudAsync(credentials, browsingParams, System.Threading.CancellationToken.None);

                //Print to log all found items
                PrintItemsToLog(cloudItems);
            }
            catch (Exception ex)
            {
                LogError(ex);
                // Unlike GetItemsInCloudSafe, this method rethrows failures after logging them.
                throw;
            }

            // Returns a new list holding the same items, not the list instance that the low-level
            // browser returned.
            return new List<BaseCloudReplicationItemInfo>(cloudItems);
        }

        /// <summary>
        /// Called from every catch in this class; each subclass decides how the exception is
        /// recorded.
        /// </summary>
        protected abstract void LogError(Exception e);
        #endregion
    }
}
