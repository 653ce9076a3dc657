/*
 * Adapts the generic replication item browser to the simple file transfer replicator. It passes
 * the resolver, logger and the service name "SimpleFileTransferReplicator" to the base, logs only
 * exception messages, and supplies validation parameters that ask for file-browsing validation.
 */
using System;
using System.Security.Cryptography;
using Common.Interfaces;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using DataAccessLayer.Entities;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferBrowser : GenericReplicationItemBrowser<SimpleFileTransferAuthModel, SimpleFileTransferBrowsingParametersModel>
    {
        public SimpleFileTransferBrowser(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "SimpleFileTransferReplicator")
        {
        }

        /// <summary>
        /// Only the message is logged, so the stack trace and any inner exception details are not
        /// recorded.
        /// </summary>
        protected override void LogError(Exception e)
        {
            log.LogError(e.Message);
        }

        protected override ValidationParamsBase CreateValidationParams()
        {
            return new SimpleFileTransferValidationParams()
            {
                ValidateForFileBrowsing = true
            };
        }
    }
}
