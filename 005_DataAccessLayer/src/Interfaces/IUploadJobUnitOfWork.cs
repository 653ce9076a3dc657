using Common.Models;
using DataAccessLayer.Entities;
using System;
using System.Collections.Generic;

namespace DataAccessLayer.Interfaces
{
    /// <summary>
    ///     Интерфейс UnitOfWork джоб выгрузки файлов в облако.
    /// <summary/>
    public interface IUploadJobUnitOfWork
    {
        /// <summary>
        ///     Метод проверяет существует ли локальный файл резервной копии ранее созданных на этот файл.
        /// <summary/>
        /// <param name = "filePath"> Искомый файл.</param>
        /// <returns name = "isExists">Возвращает True, если файл найден.</returns>
        Boolean CheckIfPathExists(String filePath);

        /// <summary>
        ///     Метод получает джобы выгрузки фалов в облако по их идентификаторам.
        /// <summary/>
        /// <param name = "ids"> Идентификаторы джоб выгрузки.</param>
        /// <returns name = "jobs">Возвращает список джоб выгрузки фалов в облако.</returns>
        List<T> GetUploadJobsById<T>(List<Int32> ids) where T : UploadJob;

        /// <summary>
        ///     Метод получает джобы выгрузки фалов в облако по их идентификаторам.
        /// <summary/>
        /// <param name = "ids"> Идентификаторы джоб выгрузки.</param>
        /// <returns name = "jobs">Возвращает список джоб выгрузки фалов в облако.</returns>
        List<UploadJob> GetUploadJobsById(List<Int32> ids);

        /// <summary>
        ///     Метод получает джобу выгрузки фалов в облако по идентификатору снимка.
        /// <summary/>
        /// <param name = "snapshotId"> Идентификатор снимка.</param>
        /// <returns name = "job">Возвращает джобу выгрузки фалов в облако.</returns>
        UploadJob GetUploadJobBySnapshotId<T>(Int32 snapshotId) where T : UploadJob;

        /// <summary>
        ///     Метод добавляет задачу на выгрузку файлов в облако в БД.
        /// <summary/>
        /// <param name = "credentials">Аутентификационные данные для соединения с облаком.</param>        
        /// <param name = "filePaths">Список путей к локальным файлам для выгрузки в облако.</param>     
        UploadJob AddUploadJobToDb<TSnapshot, TSnapshotSettings, TUploadJob>(AuthModelBase credentials, IEnumerable<String> filePaths)
            where TSnapshot : Snapshot, new()
            where TSnapshotSettings : SnapshotSettings
            where TUploadJob : UploadJob, new();

        /// <summary>
        /// Records one part range of an upload item. For example, rangeStart 0 with rangeLength
        /// 1024 covers the first 1024 offsets.
        /// </summary>
        void AddUploadJobItemRange(UploadJobItem item, Int32 partNumber, Int64 rangeStart, Int64 rangeLength);

        /// <summary>
        /// Метод создания снимка в базе для офлайн выгрузки.
        /// </summary>
        /// <typeparam name="TSnapshot">Класс снимка для конкретного типа хранилища данных.</typeparam>
        /// <typeparam name="TSnapshotSettings">Класс настроек снимка для конкретного типа хранилища данных.</typeparam>
        /// <param name="credentials">Учетные данные для подключения.</param>
        /// <param name="replicationItems">Файлы для выгрузки (даже если это папки).</param>
        Snapshot AddSnapshotForOfflineUpload<TSnapshot, TSnapshotSettings>(AuthModelBase credentials, IList<ReplicationItem> replicationItems)
            where TSnapshot : Snapshot, new()
            where TSnapshotSettings : SnapshotSettings;

        /// <summary>
        /// Adds one range per upload response for the item.
        /// </summary>
        void AddUploadJobItemRanges(UploadJobItem item, List<ReplicationItemUploadResponse> uploadResponse);

        /// <summary>
        ///     Метод получает джобы выгрузки фалов в облако по их статусу.
        /// <summary/>
        /// <param name = "jobStatus"> Cтатус джоб выгрузки.</param>
        /// <returns name = "jobs">Возвращает список джоб выгрузки фалов в облако.</returns>
        List<UploadJob> GetUploadJobsByStatus<T>(List<JobStatusEnum> jobStatus) where T : UploadJob;
        /// <summary>
        /// Saves changes to an existing upload item.
        /// </summary>
        void ModifyUploadJobItem(UploadJobItem jobItem);
        void ModifyUploadJobItem(List<UploadJobItem> jobItem);
        void ModifyUploadJob(UploadJob job);

        /// <summary>
        ///     Метод удаляет джобу выгрузки и отчищает пути к файлам резервной копии у ранее-созданных снимков на эти файлы .
        /// <summary/>
        /// <param name = "job"> Джоба выгрузки.</param>     
        void DeleteUploadJob<TSnapshot, TSnapshotSettings>(UploadJob job) where TSnapshot : Snapshot where TSnapshotSettings : SnapshotSettings;
        /// <summary>
        /// Saves the job together with its item progress.
        /// </summary>
        void WriteUploadProgressToDb(UploadJob job, IEnumerable<UploadJobItem> jobItems);
        /// <summary>
        /// Removes every range stored for the item.
        /// </summary>
        void ClearUploadJobItemRanges(UploadJobItem item);
    }
}
