using Common.Models;
using DataAccessLayer.Entities;
using System;
using System.Collections.Generic;


namespace DataAccessLayer.Interfaces
{
    /// <summary>
    ///     Интерфейс UnitOfWork джоб восстановления файлов.
    /// <summary/>
    public interface IDownloadJobUnitOfWork
    {
        /// <summary>
        ///     Метод получает джобы восстановления файлов по их идентификаторам.
        /// <summary/>
        /// <param name = "ids"> Идентификаторы джоб восстановления файлов.</param>
        /// <returns name = "jobs">Возвращает список джоб восстановления файлов.</returns>
        List<TDownloadJob> GetDownloadJobsById<TDownloadJob, TSnapshot>(List<Int32> ids) 
            where TDownloadJob : DownloadJob 
            where TSnapshot : Snapshot;

        /// <summary>
        ///     Метод добавляет задачу на восстановление файлов в БД.
        /// <summary/>
        /// <param name = "snapshotId">Id снимка.</param>    
        DownloadJob AddDownloadJobToDb<TSnapshot, TDownloadJob>(Int32 snapshotId) where TSnapshot : Snapshot where TDownloadJob : DownloadJob, new();

        /// <summary>
        ///     Метод добавляет задачу на восстановление файлов в БД для режима восстановления.
        /// <summary/>
        /// <param name = "credentials">Данные для аутентификации в облаке для восстановления файла.</param>
        /// <param name = "replicationItems">Данные об восстанавливаемых файлах.</param>        
        DownloadJob AddDownloadJobToDbRecoveryMode<TDownloadJob, TSnapshot, TSnapshotAuthSettings>(
            AuthModelBase credentials,            
            IEnumerable<ReplicationItem> replicationItems) where TDownloadJob : DownloadJob, new() where TSnapshot : Snapshot, new() where TSnapshotAuthSettings : SnapshotSettings;
        /// <summary>
        /// The list may hold several states, for example Running and Suspended.
        /// </summary>
        List<TDownloadJob> GetDownloadJobsByStatus<TDownloadJob, TSnapshot>(List<JobStatusEnum> jobStatus)
            where TDownloadJob : DownloadJob 
            where TSnapshot : Snapshot;
        List<DownloadJob> GetDownloadJobsBySnapshotId(Int32 snapshotId); 
        /// <summary>
        /// Saves changes to an existing item.
        /// </summary>
        void ModifyDownloadJobItem(DownloadJobItem jobItem);
        void ModifyDownloadJobItem(List<DownloadJobItem> jobItem);
        void ModifyDownloadJob(DownloadJob job);
        void DeleteDownloadJob(DownloadJob job);
        /// <summary>
        /// Saves the job together with its item progress.
        /// </summary>
        void WriteDownloadProgressToDb(DownloadJob job, IEnumerable<DownloadJobItem> jobItems);
        /// <summary>
        /// A range is a span within a part. For example, rangeStart 100 with rangeLength 50 covers
        /// offsets 100 to 149.
        /// </summary>
        void AddDownloadJobItemRange(DownloadJobItem item, Int32 partNumber, Int64 rangeStart, Int64 rangeLength);
        /// <summary>
        /// Adds one range per download response for the item.
        /// </summary>
        void AddDownloadJobItemRanges(DownloadJobItem item, List<ReplicationItemDownloadResponse> downloadResponses);
        /// <summary>
        /// Removes every range stored for the item.
        /// </summary>
        void ClearDownloadJobItemRanges(DownloadJobItem item);
    }
}
