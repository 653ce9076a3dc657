/*
 * Adapts the generic replication item browser to this cloud: it passes the shared service name to
 * the base class, logs only exception messages and supplies validation parameters that allow rules
 * in the bucket.
 */
using Common.Interfaces;
using Common.Models.BackBlaze;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using System;

namespace BackBlazeReplicatorLogic
{
    public class BackBlazeBrowser : GenericReplicationItemBrowser<BackBlazeAuthModel, BackBlazeBrowsingParametersModel>
    {
        public BackBlazeBrowser(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "BackBlazeReplicator")
        {
        }

        protected override void LogError(Exception e)
        {
            log.LogError(e.Message);
        }

        protected override ValidationParamsBase CreateValidationParams()
        {
            return new BackBlazeValidationParams { AllowRulesInBucket = true };
        }
    }
}
