/*
 * Deletes a snapshot's items from Azure storage. The constructor fetches the storage service
 * registered as "AzureReplicator", and RemoveSnapshotFromCloud checks the credentials, then passes
 * the item names to that service's DeleteSnapshotFromCloud with no cancellation token.
 */
using Common.Interfaces;
using Common.Models;
using Common.Models.Azure;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.AzureInteraction.Interfaces;
using CloudInteractionManager;

namespace AzureReplicatorLogic
{
    public class AzureCloudSnapshotRemover : ICloudSnapshotRemover
    {
        private ILog logger;
        private IAzureStorageOperations azureStorageOperations;

        public AzureCloudSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger) {
            azureStorageOperations = resolver.GetServiceByName<IAzureStorageOperations>("AzureReplicator");
            this.logger = logger;
        }


        public async Task RemoveSnapshotFromCloud(AuthModelBase authModelBase, List<String> itemNames)
        {
            AzureAuthModel authModel = authModelBase as AzureAuthModel;

            // Only AzureAuthModel credentials are accepted; any other type fails here with
            // ArgumentException before any storage call is made.
            if (authModel == null)
            {
                throw new ArgumentException("Expected authentication type is " + typeof(AzureAuthModel).Name + ", but actual is " + authModelBase.GetType().Name);
            }

            await azureStorageOperations.DeleteSnapshotFromCloud(authModel, itemNames, CancellationToken.None);
        }
    }
}
