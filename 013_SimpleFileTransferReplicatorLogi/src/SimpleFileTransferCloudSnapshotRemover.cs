/*
 * Deletes replicated files from the storage folder named in the credentials.
 * RemoveSnapshotFromCloud runs its work on a task started by Task.Factory and first checks that
 * the credentials are a SimpleFileTransferAuthModel. It then joins each item name to the
 * credentials' FilePath and deletes that file with up to 10 attempts spaced 5 seconds apart. Each
 * success or failure is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using DataAccessLayer;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using SimpleFileTransferReplicatorLogic;

namespace SimpleFileTransferReplicatorLogic
{
    public class SimpleFileTransferCloudSnapshotRemover : ICloudSnapshotRemover
    {
        private ILog logger;
        private CloudInteractionManager.SimpleFileTransfer.Interfaces.ISimpleFileTransferOperations simpleFileTransferOperations;

        public SimpleFileTransferCloudSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger)
        {
            simpleFileTransferOperations = resolver.GetServiceByName<CloudInteractionManager.SimpleFileTransfer.Interfaces.ISimpleFileTransferOperations>("SimpleFileTransferReplicator");
            this.logger = logger;
        }

        public async Task RemoveSnapshotFromCloud(AuthModelBase authModelBase, List<string> itemNames)
        {
            int maxRetryCountForFileDeleting = 10;
            int delayBetweenRetriesSec = 5;

            await Task.Factory.StartNew(() =>
            {
                var credentials = authModelBase as SimpleFileTransferAuthModel;
                // A wrong credentials type is logged and thrown inside the task, so the caller
                // gets the exception when its await resumes.
                if (credentials == null)
                {
                    var errorMsg = "Incorrect credentials type. Expected: " + typeof(SimpleFileTransferAuthModel).Name;
                    logger.LogError(errorMsg);
                    throw new Exception(errorMsg);
                }

                string errorMessage;

                foreach (var itemName in itemNames)
                {
                    var filePath = FileHelper.Combine(credentials.FilePath, itemName);
                    // A failed delete is only logged, so the loop moves on to the remaining item
                    // names.
                    if (!FileHelper.SafeDeleteWithRetryCount(filePath, maxRetryCountForFileDeleting, delayBetweenRetriesSec, out errorMessage))
                    {
                        logger.LogError("Failed to delete file " + filePath + ". Error: " + errorMessage);
                    }
                    else
                    {
                        logger.LogInfo("File '" + filePath + "' was deleted.");
                    }
                }
            });
        }
    }
}
