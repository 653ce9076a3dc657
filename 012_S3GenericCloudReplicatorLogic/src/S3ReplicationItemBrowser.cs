/*
 * Adds S3-specific error logging to the generic replication item browser and passes construction
 * through unchanged.
 */
using Common.Interfaces;
using Common.Models;
using Common.Models.S3Compatible;
using DataAccessLayer.Entities;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using System;
using CloudInteractionManager.S3Compatible.Exceptions;

namespace S3GenericCloudReplicatorLogic
{
    public abstract class S3ReplicationItemBrowser <TAuthModel, TAuthBrowsingParameters> 
        : GenericReplicationItemBrowser<TAuthModel, TAuthBrowsingParameters> 
            where TAuthModel : S3AuthModelBase
            where TAuthBrowsingParameters : BrowsingParametersModel
    {
        protected S3ReplicationItemBrowser(ICloudReplicatorResolver resolver, ILog logger, string replicatorName)
            : base(resolver, logger, replicatorName)
        {

        }

        /// <summary>
        /// Only the direct inner exception is checked, so a missing bucket is reported only when
        /// its exception is wrapped exactly one level deep; an unwrapped or more deeply nested one
        /// gets the generic message.
        /// </summary>
        protected override void LogError(Exception e)
        {
            if (e.InnerException is S3BucketNotFoundException)
            {
                log.LogError("Bucket not found. Please check bucket name. Error message: " + e.Message);
            }
            else
            {
                log.LogError("Error message: " + e.Message);
            }
        }
    }
}
