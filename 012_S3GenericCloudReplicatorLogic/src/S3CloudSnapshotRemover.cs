/*
 * Deletes named items from an S3-compatible bucket for a concrete replicator. The constructor
 * looks up that replicator's S3 operations service by the name the subclass supplies.
 * RemoveSnapshotFromCloud logs the bucket and the items, then hands the deletion to that service.
 */
using Common.Interfaces;
using Common.Models;
using Common.Models.AWS;
using Common.Models.S3Compatible;
using CloudInteractionManager.S3Compatible.Interfaces;
using ReplicatorCommon;
using ReplicatorCommon.Generic;
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using CloudInteractionManager.AWS.Interfaces;
using System.Threading.Tasks;
using Common.Helpers;

namespace S3GenericCloudReplicatorLogic
{
    public abstract class S3CloudSnapshotRemover : ICloudSnapshotRemover
    {
        protected ILog log;
        protected IS3Operations s3Operations;

        protected abstract string GetReplicatorName();

        /// <summary>
        /// GetReplicatorName is called here, before any subclass constructor body runs, so an
        /// override must not depend on fields the subclass sets in its own constructor.
        /// </summary>
        protected S3CloudSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger)
        {
            log = logger;
            s3Operations = resolver.GetServiceByName<IAmazonS3Operations>(GetReplicatorName());
        }

        public virtual async Task RemoveSnapshotFromCloud(AuthModelBase authSettingsBase, List<string> itemNames)
        {
            // Only S3AuthModelBase settings are accepted; any other type goes to the exception
            // below.
            S3AuthModelBase awsAuthSettings = authSettingsBase as S3AuthModelBase;
            if (awsAuthSettings != null)
            {
                log.LogInfo(GetCloudSnapshotRemoverName() + "::RemoveSnapshotFromCloud. Bucket: " + awsAuthSettings.Bucket + ". Items: " + StringHelper.IEnumerableToStringForLog(itemNames, ", "));
                await s3Operations.DeleteSnapshotFromCloud(awsAuthSettings, itemNames);
            }
            else
            {
                throw new Exception("Invalid settings type. Exptected: " + typeof(AWSAuthModel).Name + ", but received " + authSettingsBase.GetType().Name);
            }
        }

        protected virtual string GetCloudSnapshotRemoverName()
        {
            return "S3CloudSnapshotRemover";
        }
    }


}
