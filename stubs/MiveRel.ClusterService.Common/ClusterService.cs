// Stand-in for MiveRel.ClusterService.Common (the cluster service that loads plug-ins, not in this repo): only the members the Swordfish plug-in and its example host call.
using System;
using System.Collections.Generic;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;
using MiveRel.Utils.Log;

namespace MiveRel.ClusterService.Common
{
    public interface ISwClusterService
    {
        ILogger LoggerHSHA { get; }
        void SubscribeToObjectDatabaseResetEvent(EventHandler handler);
        void SubscribeToClusterObjectAddedEvent(EventHandler handler);
        void SubscribeToClusterObjectUpdatedEvent(EventHandler handler);
        void SubscribeToClusterObjectRemovedEvent(EventHandler handler);
        IEnumerable<DtoBase> GetClusterObjects();
        bool IsInitialized();
        IEnumerable<DtoResourceSpaceStats> GetSpaceStatsForVirtualVolume(IEnumerable<string> volumeUids);
        IEnumerable<DtoResourceSpaceStats> GetSpaceStatsForStorageResource(string resourceUid, List<string> spaceUids);
    }

    public interface ISwClusterPlugin : IDisposable
    {
        DtoStatus Initialize(ISwClusterService clusterService);
        DtoStatus ExecuteCommand(string commandName, List<DtoParameter> inParameters, out List<DtoParameter> outParameters);
    }

    public class SwClusterServiceException_InvalidParameter : Exception
    {
        public SwClusterServiceException_InvalidParameter(string message) : base(message)
        {
        }
    }
}

namespace MiveRel.ClusterService.Common.ChangeTracker
{
    public class ObjectAddedEventArgs : EventArgs
    {
        public ObjectAddedEventArgs(DtoBase addedObject) { AddedObject = addedObject; }
        public DtoBase AddedObject { get; }
    }

    public class ObjectUpdatedEventArgs : EventArgs
    {
        public ObjectUpdatedEventArgs(DtoBase updatedObject) { UpdatedObject = updatedObject; }
        public DtoBase UpdatedObject { get; }
    }

    public class ObjectRemovedEventArgs : EventArgs
    {
        public ObjectRemovedEventArgs(DtoBase removedObject) { RemovedObject = removedObject; }
        public DtoBase RemovedObject { get; }
    }
}
