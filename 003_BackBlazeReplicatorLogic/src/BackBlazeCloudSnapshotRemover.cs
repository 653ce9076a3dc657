/*
 * Deletes a snapshot's items from the cloud. The generic credentials are narrowed to the
 * cloud-specific model, and the item names are passed unchanged to the operations service.
 */
using System;
using System.Collections.Generic;
using Common.Interfaces;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using CloudInteractionManager.BackBlaze.Interfaces;
using System.Threading.Tasks;
using Common.Models;
using Common.Models.BackBlaze;
using System.Threading;

namespace BackBlazeReplicatorLogic
{
    public class BackBlazeCloudSnapshotRemover : ICloudSnapshotRemover
    {
        private ILog logger;
        private IBackBlazeOperations backBlazeOperations;
        public BackBlazeCloudSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger)
        {
            backBlazeOperations = resolver.GetServiceByName<IBackBlazeOperations>("BackBlazeReplicator");
            this.logger = logger;
        }

        public async Task RemoveSnapshotFromCloud(AuthModelBase authModelBase, List<string> itemNames)
        {
            var authModel = authModelBase as BackBlazeAuthModel;
            // Any other credential type is rejected with an ArgumentException that names the
            // actual type. A null argument instead fails while the message is built, with a
            // NullReferenceException from GetType.
            if (authModel == null)
            {
                throw new ArgumentException($"Expected authentication type is {nameof(BackBlazeAuthModel)}, but actual " +
                                            $"is {authModelBase.GetType().Name}");
            }
            
            // No cancellation token is passed, so the deletion cannot be cancelled from here.
            await backBlazeOperations.DeleteSnapshotFromCloud(authModel, itemNames, CancellationToken.None);
        }
    }
}
