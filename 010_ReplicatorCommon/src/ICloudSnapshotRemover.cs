using Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ReplicatorCommon
{
    //=======================
    //  This interface can be used as an extra interface to ICloudReplicator in cloud replicator implementations,
    //  in order to expose remove snapshot functionality to the engine area (snapshot backup removal) in deep area
    //  which handles the cloud snapshot.
    //=======================
    public interface ICloudSnapshotRemover
    {
        /// <summary>
        /// Handles the req.removal of snapshot in deep-area angle
        /// </summary>
        /// <param name="authModelBase">model who contains the cloud connection credentials</param>
        /// <param name="itemNames">filenames of the snapshot files which belongs to a spec. snapshot</param>
        /// <returns>async. Task</returns>
        Task RemoveSnapshotFromCloud(AuthModelBase authModelBase, List<string> itemNames);
    }
}
