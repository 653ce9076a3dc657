using DataAccessLayer.Entities;
using System;
using System.Collections.Generic;

namespace DataAccessLayer.Interfaces
{
    /// <summary>
    ///     Интерфейс UnitOfWork снимков и реплицируемых файлов.
    /// <summary/>
    public interface IReplicationUnitOfWork
    {
        /// <summary>
        ///     Метод получает реплицируемые файлы по их идентификаторам.
        /// <summary/>
        /// <param name = "ids">Идентификаторы реплицируемых файлов.</param>
        /// <returns>Возвращает список реплицируемых файлов.</returns>        
        List<ReplicationItem> GetReplicationItems(List<Int32> ids);

        /// <summary>
        ///     Метод получает снимки по их идентификаторам.
        /// <summary/>
        /// <param name = "ids">Идентификаторы снимков.</param>
        /// <returns>Возвращает список снимков.</returns>  
        List<TSnapshot> GetSnapshots<TSnapshot>(List<Int32> ids) where TSnapshot : Snapshot;

        /// <summary>
        ///     Метод получает снимки по их идентификаторам.
        /// <summary/>
        /// <param name = "ids">Идентификаторы снимков.</param>
        /// <returns>Возвращает список снимков.</returns>  
        List<Snapshot> GetSnapshots(List<Int32> ids);

        /// <summary>
        ///     Метод получает идентификаторы всех снимков.
        /// <summary/>
        /// <returns>Возвращает список идентификаторов снимков.</returns> 
        List<Int32> GetSnapshotsIds<TSnapshot>() where TSnapshot : Snapshot;

        /// <summary>
        ///     Метод получает снимок по пути к локальному файу.
        /// <summary/>
        /// <param name = "itemPath">Путь к локальному файлу снимка.</param>
        /// <returns>Возвращает снимок.</returns>
        Snapshot GetSnapshotByItemPath<TSnapshot>(String itemPath) where TSnapshot : Snapshot;

        /// <summary>
        ///     Метод получает снимок по имени.
        /// <summary/>
        /// <param name = "itemName">Имя снимка.</param>
        /// <returns>Возвращает снимок.</returns>
        Snapshot GetSnapshotByItemName<TSnapshot>(String itemName) where TSnapshot : Snapshot;

        /// <summary>
        ///     Метод удаляет снимок.
        /// <summary/>
        /// <param name = "snapshot"> Удаляемый снимок.</param>
        Snapshot DeleteSnapshot<TSnapshotSettings>(Snapshot snapshot) where TSnapshotSettings : SnapshotSettings;

        /// <summary>
        ///     Метод обновляет снимок в Db.
        /// <summary/>  
        /// <param name = "snapshot"> Обновленный снимок.</param>
        void UpdateSnapshot(Snapshot snapshot);

        /// <summary>
        ///     Метод обновляет параметры снимка в Db.
        /// <summary/>  
        /// <param name = "snapshotSettings"> Обновленные параметры снимка.</param>
        void UpdateSnapshotSettings(SnapshotSettings snapshotSettings);

        /// <summary>
        ///     Метод обновляет реплицируемый файл в Db.
        /// <summary/>  
        /// <param name = "replicationItem"> Обновленный реплицируемый файл.</param>
        void UpdateReplicationItem(ReplicationItem replicationItem);

        /// <summary>
        ///     Метод обновляет список реплицируемых файлов в Db.
        /// <summary/>  
        /// <param name = "replicationItem"> Обновленные реплицируемые файлы.</param>
        void UpdateReplicationItem(List<ReplicationItem> replicationItem);

        /// <summary>
        ///     Метод добавляет аутентификационные данные для снимка в Db.
        /// <summary/>  
        /// <param name = "credentials"> Аутентификационные данные для снимка.</param>
        SnapshotSettings AddAuthSnapshotSettings<TSnapshotSettings>(SnapshotSettings credentials) where TSnapshotSettings : SnapshotSettings;
    }
}
