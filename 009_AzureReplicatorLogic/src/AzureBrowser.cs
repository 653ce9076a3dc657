using Common.Helpers;
using Common.Interfaces;
using Common.Models.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using System;
using ReplicatorCommon.Exceptions;
using CloudInteractionManager.AzureInteraction.Interfaces;
using CloudInteractionManager;

namespace AzureReplicatorLogic
{
    /// <summary>
    /// Class for browsing and analyzing items in source cloud Azure.
    /// Can obtain information about items snapshot.
    /// </summary>
    public class AzureBrowser : GenericReplicationItemBrowser<AzureAuthModel, AzureBrowsingParametersModel>
    {
        /// <summary>
        /// Creates class instance.
        /// </summary>
        public AzureBrowser(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger, "AzureReplicator")
        {
        }

        /// <summary>
        /// Only the exception message is logged; the stack trace and inner exceptions are not
        /// written.
        /// </summary>
        protected override void LogError(Exception e)
        {
            log.LogError(e.Message);
        }

        /// <summary>
        /// Supplies Azure-specific validation parameters to the generic browser, which decides how
        /// they are used.
        /// </summary>
        protected override ValidationParamsBase CreateValidationParams()
        {
            return new AzureValidationParams();
        }
    }
}
