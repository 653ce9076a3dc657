/*
 * Supplies validation and status information for the simple file transfer replicator. Credential
 * checks accept only SimpleFileTransferAuthModel and forward it to
 * SimpleFileTransferValidationHelper. Otherwise they throw a message naming the expected and the
 * actual types. Status properties are computed on every read: the database version from DALHelper,
 * the entry assembly's informational version, and the uptime since this instance was built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Common.Interfaces;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using CloudInteractionManager.SimpleFileTransfer;
using DataAccessLayer;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;

namespace SimpleFileTransferReplicatorLogic
{
    public partial class SimpleFileTransferValidationManager : IValidationManager
    {
        /// <summary>
        /// Local clock time taken in the constructor. Uptime subtracts it from the current local
        /// time, so it measures this instance's lifetime, not the process's.
        /// </summary>
        DateTime startTime;
        public SimpleFileTransferValidationManager(ILog logger)
        {
            Logger = logger;
            startTime = DateTime.Now;
        }

        public string DatabaseVersion
        {
            get { return DALHelper.GetDatabaseVersion().ToString(); }
        }

        public string Version
        {
            get
            {
                // Reads the informational version of the entry assembly, the one that started the
                // process, which need not be the assembly holding this class.
                return Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            }
        }

        public TimeSpan Uptime
        {
            get { return DateTime.Now - startTime; }
        }

        public ILog Logger { get; set; }

        public async Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials)
        {
            if (credentials is SimpleFileTransferAuthModel)
            {
                return await SimpleFileTransferValidationHelper.ValidateCredentials(credentials as SimpleFileTransferAuthModel);
            }
            throw new Exception("Expecting credentials of type " + typeof(SimpleFileTransferAuthModel).Name + ", but found " + credentials.GetType().Name);
        }

        public void ValidateCredentialsAndThrow(AuthModelBase credentials, ValidationParamsBase validationParams, ILog log)
        {
            if (credentials is SimpleFileTransferAuthModel)
            {
                if (validationParams is SimpleFileTransferValidationParams)
                {
                    var sftCred = credentials as SimpleFileTransferAuthModel;
                    var sftValidationParams = validationParams as SimpleFileTransferValidationParams;
                    // The flag is inverted: ValidateForFileBrowsing set to true passes false to
                    // the helper. Wait() blocks on the async check, so a failure surfaces wrapped
                    // in an AggregateException.
                    SimpleFileTransferValidationHelper.ValidateCredentialsAndThrow(sftCred, !sftValidationParams.ValidateForFileBrowsing).Wait();
                }
                else
                {
                    throw new Exception("Expecting validation params of type " + typeof(SimpleFileTransferValidationParams).Name + ", but found " + validationParams.GetType().Name);
                }
            }
            else
            {
                throw new Exception("Expecting credentials of type " + typeof(SimpleFileTransferAuthModel).Name + ", but found " + credentials.GetType().Name);
            }
        }

        /// <summary>
        /// A local or network folder has no endpoint regions: the list is empty.
        /// </summary>
        public List<EndpointRegionModel> GetEndpointRegions()
        {
            return new List<EndpointRegionModel>();
        }
    }
}
