/*
 * Stores and reads upload jobs, their snapshots, the files they replicate and the byte ranges
 * uploaded so far. Each public method opens its own CloudReplicatorContext, does its queries or
 * changes, calls SaveChanges and disposes the context, so returned entities are no longer tracked
 * and must be passed back to a Modify method to be written again. A job is created by
 * AddUploadJobToDb, which saves replication items, snapshot settings, snapshot, job and job items
 * together. During upload, callers record ranges with the AddUploadJobItemRange methods, reset
 * them with ClearUploadJobItemRanges and save progress with WriteUploadProgressToDb. Every failure
 * is passed, with the logger and method name, to DALHelper.ProcessException, and whatever it
 * returns is thrown.
 */
using Common;
using Common.Helpers;
using Common.Models;
using Common.Models.Azure;
using Common.Interfaces;
using DataAccessLayer.Entities;
using DataAccessLayer.Exceptions;
using DataAccessLayer.Helpers;
using DataAccessLayer.Interfaces;
using DataAccessLayer.Repositories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DataAccessLayer.UnitOfWorks
{
    public class UploadJobUnitOfWork : IUploadJobUnitOfWork
    {
        /// <summary>
        /// The logger is the only state the instance keeps; no context or entity lives between
        /// calls.
        /// </summary>
        private ILog logger;

        public UploadJobUnitOfWork(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Generates settings from the credentials and adds them before the snapshot, so the
        /// snapshot the helper builds can refer to them. A single SaveChanges then writes both. The
        /// snapshot is stored as Committed rather than left in a working status. replicationItems
        /// is copied into a new List before it reaches the helper.
        /// </summary>
        public Snapshot AddSnapshotForOfflineUpload<TSnapshot, TSnapshotSettings>(AuthModelBase credentials, IList<ReplicationItem> replicationItems)
            where TSnapshot : Snapshot, new()
            where TSnapshotSettings : SnapshotSettings
        {
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    Snapshot snapshot = null;
                    var snapshotRepo = new GenericRepository<Snapshot>(ctx);
                    var snapshotSettingsRepo = new GenericRepository<TSnapshotSettings>(ctx);

                    var snapshotSettings = DALSnapshotsHelper.GenerateSnapshotSettings<TSnapshotSettings>(credentials);
                    snapshotSettingsRepo.Add(snapshotSettings);

                    snapshot = DALSnapshotsHelper.CreateSnapshotOfType<TSnapshot, TSnapshotSettings>(SnapshotLocationEnum.Cloud, replicationItems.ToList(), snapshotSettings);

                    // The DALException thrown here is inside the try, so it is also caught below
                    // and handed to ProcessException like any other failure.
                    if (snapshot == null)
                    {
                        throw new DALException("AddSnapshotForOfflineUpload method failed. Snapshot is empty");
                    }

                    // For off-line upload, as we parse original snapshot, thus snapshot with sate offline mode is committed
                    snapshot.SnapshotStatus = SnapshotStatusEnum.Committed;
                    snapshotRepo.Add(snapshot);

                    // The Id is logged only after SaveChanges, so a key the store assigns on
                    // insert appears in the log.
                    ctx.SaveChanges();

                    logger.LogInfo(string.Format("{0}. Snapshot id: {1}", nameof(AddSnapshotForOfflineUpload), snapshot.Id));

                    return snapshot;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(AddSnapshotForOfflineUpload));
            }
        }
        
        /// <summary>
        /// The passed item only supplies its Id. The item is loaded again with its ranges in a
        /// fresh context, and the new range is added to that loaded copy. The log line reads
        /// item.Id before the try, so a null item throws without going through ProcessException. An
        /// Id with no row makes First throw, and that error does go through ProcessException.
        /// </summary>
        public void AddUploadJobItemRange(UploadJobItem item, int partNumber, long rangeStart, long rangeLength)
        {
            logger.LogInfo($"{nameof(AddUploadJobItemRange)}. Adding upload range (Part number: {partNumber}, Start: {rangeStart}, Length: {rangeLength} to upload job item {item.Id}");
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);
                    // The second lambda names the ranges collection, which is loaded with the item
                    // so Add appends to the collection as it is stored.
                    UploadJobItem jobItem = jobItemRepo.FindBy(ji => ji.Id == item.Id, ji => ji.UploadJobItemRanges).First();
                    jobItem.UploadJobItemRanges.Add(new UploadJobItemRange()
                    {
                        UploadJobItem = jobItem,
                        Length = rangeLength,
                        Start = rangeStart,
                        PartNumber = partNumber
                    });
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(AddUploadJobItemRange));
            }
        }

        /// <summary>
        /// Works like AddUploadJobItemRange but loads the item once and saves once for the whole
        /// list. An empty list adds nothing and the save has nothing to write.
        /// </summary>
        public void AddUploadJobItemRanges(UploadJobItem item, List<ReplicationItemUploadResponse> uploadResponse)
        {
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);
                    UploadJobItem jobItem = jobItemRepo.FindBy(ji => ji.Id == item.Id, ji => ji.UploadJobItemRanges).First();
                    foreach (var response in uploadResponse)
                    {
                        this.AddUploadRanges(jobItem, response);
                    }

                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(AddUploadJobItemRanges));
            }
        }

        /// <summary>
        /// Expects the caller to pass a fully loaded job graph: UploadJobItems with their
        /// ReplicationItem, and UploadSnapshot with its SnapshotSettings, as GetUploadJobsById
        /// provides. UploadSnapshot must be a TSnapshot and its settings a TSnapshotSettings,
        /// otherwise the casts throw InvalidCastException. Items, replication items, settings and
        /// snapshot are all marked for deletion and removed by one SaveChanges.
        /// </summary>
        public void DeleteUploadJob<TSnapshot, TSnapshotSettings>(UploadJob job)
            where TSnapshot : Snapshot
            where TSnapshotSettings : SnapshotSettings
        {
            // GetType reports the runtime subtype, which can differ from the declared UploadJob
            // type.
            logger.LogInfo($"Deleting upload job {job.Id}. Type: {job.GetType().Name}");
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var replicationItemRepo = new GenericRepository<ReplicationItem>(ctx);
                    var snapshotRepo = new GenericRepository<Snapshot>(ctx);
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);
                    foreach (var jobItem in job.UploadJobItems)
                    {
                        replicationItemRepo.Delete(jobItem.ReplicationItem);
                        jobItemRepo.Delete(jobItem);
                    }
                    var snapshotSettingsRepo = new GenericRepository<TSnapshotSettings>(ctx);
                    snapshotSettingsRepo.Delete((TSnapshotSettings)((TSnapshot)job.UploadSnapshot).SnapshotSettings);
                    snapshotRepo.Delete(job.UploadSnapshot);
                    ctx.SaveChanges();
                }
                logger.LogInfo($"Job {job.Id} deleted successfully");
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(DeleteUploadJob));
            }
        }

        /// <summary>
        /// Writes back a single item that was changed outside any context.
        /// </summary>
        public void ModifyUploadJobItem(UploadJobItem jobItem)
        {
            logger.LogInfo($"Modifying upload job item {jobItem.Id}");
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);
                    jobItemRepo.Modify(jobItem);
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(ModifyUploadJobItem));
            }
        }

        /// <summary>
        /// Change detection is off while ModifyRange attaches the items, which avoids a scan of
        /// tracked entities on every attach. It is switched back on before SaveChanges, so the save
        /// runs change detection again.
        /// </summary>
        public void ModifyUploadJobItem(List<UploadJobItem> jobItem)
        {
            logger.LogInfo("Modifying upload job items: " + jobItem.Select(s => s.Id).IEnumerableToString(", "));
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    ctx.ChangeTracker.AutoDetectChangesEnabled = false;
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);
                    jobItemRepo.ModifyRange(jobItem);
                    ctx.ChangeTracker.AutoDetectChangesEnabled = true;
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(ModifyUploadJobItem));
            }
        }

        /// <summary>
        /// Loads every job whose Id is in ids, together with its snapshot and its items and their
        /// replication items, but not the item ranges. Ids with no row are skipped, so the result
        /// can be shorter than ids, and an empty ids list gives an empty result. Snapshot settings
        /// are loaded per job inside the using block because ctx must still be open for that call.
        /// </summary>
        public List<T> GetUploadJobsById<T>(List<int> ids) where T : UploadJob
        {
            logger.LogInfo($"Getting upload jobs of type {typeof(T).Name} by ids: {ids.IEnumerableToString(", ")}");
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var jobsRepo = new GenericRepository<T>(ctx);
                    // ids.Contains is part of the query, so the Id filter runs in the database.
                    var jobs = jobsRepo.FindBy(j => ids.Contains(j.Id))
                        .Include(j => j.UploadSnapshot)
                        .Include(j => j.UploadJobItems)
                            .ThenInclude(ji => ji.ReplicationItem).ToList();
                    
                    foreach (var job in jobs)
                    {
                        DALSnapshotsHelper.LoadSnapshotSettingsForUploadJob(job, ctx);
                    }

                    if (jobs.Any())
                    {
                        logger.LogInfo($"{typeof(T).Name} id's: " + jobs.Select(s => s.Id).IEnumerableToString(", "));
                    }                    
                    return jobs;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(GetUploadJobsById));
            }
        }

        /// <summary>
        /// Using UploadJob as the type argument returns matching jobs of any subtype.
        /// </summary>
        public List<UploadJob> GetUploadJobsById(List<int> ids)
        {
            return GetUploadJobsById<UploadJob>(ids);
        }

        /// <summary>
        /// Explicitly loads SnapshotSettings for a snapshot that ctx already tracks, so ctx must be
        /// the context the job was loaded from. The cast throws if UploadSnapshot is not a
        /// TSnapshot.
        /// </summary>
        public void LoadSnapshotSettingsForSnapshotOfType<TSnapshot>(UploadJob job, CloudReplicatorContext ctx)
            where TSnapshot : Snapshot
        {
            ctx.Entry((TSnapshot)job.UploadSnapshot).Reference(s => s.SnapshotSettings).Load();
        }

        /// <summary>
        /// Runs one query per status and appends the results in the order the statuses are given,
        /// so a status listed twice adds its jobs twice. This loads more than GetUploadJobsById:
        /// item ranges are included as well as replication items. Jobs are returned typed as
        /// UploadJob even though only T rows are queried.
        /// </summary>
        public List<UploadJob> GetUploadJobsByStatus<T>(List<JobStatusEnum> jobStatus) where T : UploadJob
        {
            logger.LogInfo("Get upload jobs of type " + typeof(T).Name);
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var repo = new GenericRepository<T>(ctx);
                    List<UploadJob> jobs = new List<UploadJob>();

                    foreach (var status in jobStatus)
                    {
                        // Both sides are cast to int, so the status filter compares the enums'
                        // numeric values.
                        var res = repo.FindBy(j => (int)j.Status == (int)status)
                            .Include(j => j.UploadSnapshot)
                            .Include(j => j.UploadJobItems)
                                .ThenInclude(ui => ui.UploadJobItemRanges)
                            .Include(j => j.UploadJobItems)
                                .ThenInclude(ui => ui.ReplicationItem)
                            .ToList();

                        foreach (var job in res)
                        {
                            DALSnapshotsHelper.LoadSnapshotSettingsForUploadJob(job, ctx);
                        }

                        jobs.AddRange(res);
                    }

                    return jobs;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(GetUploadJobsByStatus));
            }
        }

        /// <summary>
        /// Writes back a job that was changed outside any context, through a repository typed to
        /// the UploadJob base class.
        /// </summary>
        public void ModifyUploadJob(UploadJob job)
        {
            logger.LogInfo($"ModifyUploadJob. Id: {job.Id}, status: {job.Status}");
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var repo = new GenericRepository<UploadJob>(ctx);
                    repo.Modify(job);
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(ModifyUploadJob));
            }
        }

        /// <summary>
        /// Matches Path against filePath exactly as given; nothing here normalises the path first.
        /// It only reads, so no SaveChanges is called.
        /// </summary>
        public bool CheckIfPathExists(string filePath)
        {
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var repo = new GenericRepository<ReplicationItem>(ctx);
                    var isExistsInDb = repo.FindBy(r => r.Path == filePath).Any();
                    logger.LogInfo($"CheckPath. Check if file exists in db: {filePath}. Result: {isExistsInDb}");
                    return isExistsInDb;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(CheckIfPathExists));
            }
        }

        /// <summary>
        /// Builds the whole graph for a new job from local file paths: replication items, then
        /// settings, snapshot, job and one job item per file. All of these are added to one context
        /// and written by a single SaveChanges, so the returned job carries the ids assigned on
        /// save.
        /// </summary>
        public UploadJob AddUploadJobToDb<TSnapshot, TSnapshotSettings, TUploadJob>(AuthModelBase credentials, IEnumerable<string> filePaths)
            where TSnapshot : Snapshot, new()
            where TSnapshotSettings : SnapshotSettings
            where TUploadJob : UploadJob, new()
        {
            logger.LogInfo("AddUploadJobToDb. Replicating files: {0}", filePaths.IEnumerableToStringForLog(", "));
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var replicationItemsRepo = new GenericRepository<ReplicationItem>(ctx);
                    var snapshotRepo = new GenericRepository<Snapshot>(ctx);
                    var snapshotSettingsRepo = new GenericRepository<TSnapshotSettings>(ctx);
                    var uploadJobRepo = new GenericRepository<TUploadJob>(ctx);
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);

                    // ToList runs the projection once. Without it, the snapshot and the job items
                    // would each enumerate it again, creating separate ReplicationItem objects and
                    // reading the file sizes again.
                    var replicationItems = filePaths.Select(e => this.CreateReplicationItem(e, ReplicationItemLocationEnum.Local)).ToList();
                    replicationItemsRepo.AddRange(replicationItems);

                    var snapshotSettings = DALSnapshotsHelper.GenerateSnapshotSettings<TSnapshotSettings>(credentials);                    
                    snapshotSettingsRepo.Add(snapshotSettings);

                    var snapshot = DALSnapshotsHelper.CreateSnapshotOfType<TSnapshot, TSnapshotSettings>(SnapshotLocationEnum.Local, replicationItems, snapshotSettings);
                    snapshotRepo.Add(snapshot);

                    // New jobs always start in the Created status.
                    var uploadJob = this.CreateUploadJob<TUploadJob>(snapshot, JobStatusEnum.Created);
                    uploadJobRepo.Add(uploadJob);

                    var jobItems = this.CreateUploadJobItems(uploadJob, replicationItems);
                    jobItemRepo.AddRange(jobItems);
                    ctx.SaveChanges();
                    logger.LogInfo("StartReplication. Upload job id: {0}", uploadJob.Id);
                    return uploadJob;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(AddUploadJobToDb));
            }
        }

        /// <summary>
        /// The job and its items are written in one save. As in the bulk ModifyUploadJobItem,
        /// change detection is off while entities are attached and back on before SaveChanges. The
        /// log lists pairs such as "12 - 40" for item 12 at 40 percent.
        /// </summary>
        public void WriteUploadProgressToDb(UploadJob job, IEnumerable<UploadJobItem> jobItems)
        {
            var jobItemIds = jobItems.Select(e => $"{e.Id} - {e.UploadProgressPercent}");
            logger.LogInfo("DAL:WriteUploadProgressToDb. Updating upload items progress. Ids: {0}", jobItemIds.IEnumerableToStringForLog(", "));
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    ctx.ChangeTracker.AutoDetectChangesEnabled = false;
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);
                    var jobRepo = new GenericRepository<UploadJob>(ctx);
                    jobRepo.Modify(job);
                    jobItemRepo.ModifyRange(jobItems);                    
                    ctx.ChangeTracker.AutoDetectChangesEnabled = true;
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(WriteUploadProgressToDb));
            }
        }
        
        /// <summary>
        /// Returns the first job of type TUploadJob whose snapshot has the given Id, or null if
        /// there is none. Items with their replication items and the snapshot are loaded, but not
        /// ranges or snapshot settings. The query has no ordering, so if several jobs share the
        /// snapshot, which one comes back is not fixed.
        /// </summary>
        public UploadJob GetUploadJobBySnapshotId<TUploadJob>(int snapshotId) where TUploadJob : UploadJob
        {
            logger.LogInfo($"DAL:{nameof(GetUploadJobBySnapshotId)}. Snapshot id: {snapshotId}");
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var uploadJobsRepo = new GenericRepository<TUploadJob>(ctx);
                    var invalidJob = uploadJobsRepo.FindBy(u => u.UploadSnapshot.Id == snapshotId)
                        .Include(uji => uji.UploadJobItems)
                            .ThenInclude(ri => ri.ReplicationItem)
                        .Include(u => u.UploadSnapshot).FirstOrDefault();
                    if (invalidJob != null)
                    {
                        logger.LogInfo($"DAL:{nameof(GetUploadJobBySnapshotId)}. Type: {typeof(TUploadJob).Name} Job id: {invalidJob.Id}");
                    }
                    return invalidJob;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(GetUploadJobBySnapshotId));
            }
        }

        /// <summary>
        /// Reloads the item with its ranges and empties the collection. On SaveChanges the removed
        /// ranges are handled according to how the model configures that relationship.
        /// </summary>
        public void ClearUploadJobItemRanges(UploadJobItem item)
        {
            logger.LogInfo($"{nameof(ClearUploadJobItemRanges)}. Item id {item.Id}");
            try
            {
                using (var ctx = new CloudReplicatorContext())
                {
                    var jobItemRepo = new GenericRepository<UploadJobItem>(ctx);
                    UploadJobItem jobItem = jobItemRepo.FindBy(ji => ji.Id == item.Id, ji => ji.UploadJobItemRanges).First();
                    jobItem.UploadJobItemRanges.Clear();
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(ClearUploadJobItemRanges));
            }
        }

        #region Private       
        /// <summary>
        /// The name is the job type's name and the snapshot's name joined by an underscore. For
        /// example, a type FooJob with snapshot Snap1 gives "FooJob_Snap1".
        /// </summary>
        private TUploadJob CreateUploadJob<TUploadJob>(Snapshot snapshot, JobStatusEnum jobStatus) where TUploadJob : UploadJob, new()
        {
            TUploadJob uploadJob = new TUploadJob();
            uploadJob.Name = $"{ typeof(TUploadJob).Name}_{snapshot.Name}";
            uploadJob.UploadSnapshot = snapshot;
            uploadJob.Status = jobStatus;
            return uploadJob;
        }

        /// <summary>
        /// Id is left at 0 so the row is inserted as new. Size is read from the file on disk when
        /// this method runs.
        /// </summary>
        private ReplicationItem CreateReplicationItem(string filePath, ReplicationItemLocationEnum location)
        {
            return new ReplicationItem()
            {
                Id = 0,
                Path = filePath,
                Location = location,
                Size = FileHelper.GetFileSize(filePath)
            };
        }

        /// <summary>
        /// Creates one item per replication item, in the same order, each starting at 0 bytes and 0
        /// percent with an empty range list ready to receive ranges.
        /// </summary>
        private List<UploadJobItem> CreateUploadJobItems(UploadJob job, IEnumerable<ReplicationItem> replicationItems)
        {
            return replicationItems.Select(r => new UploadJobItem()
            {
                UploadJob = job,
                ReplicationItem = r,
                UploadProgressBytes = 0,
                UploadProgressPercent = 0,
                UploadJobItemRanges = new List<UploadJobItemRange>()
            }).ToList();
        }

        /// <summary>
        /// Azure responses also carry a BlockId, which is stored on the range. Other responses
        /// store only start, length and part number. For example, an Azure response with part 3,
        /// start 8388608 and length 4194304 adds a range with those values plus its BlockId.
        /// </summary>
        private void AddUploadRanges(UploadJobItem jobItem, ReplicationItemUploadResponse response)
        {
            if (response is AzureUploadResponse azureResponse)
            {
                jobItem.UploadJobItemRanges
                    .Add(new UploadJobItemRange()
                    {
                        UploadJobItem = jobItem,
                        Length = azureResponse.RangeLength,
                        Start = azureResponse.RangeStart,
                        PartNumber = azureResponse.PartNumber,
                        BlockId = azureResponse.BlockId
                    });
            }
            else
            {
                jobItem.UploadJobItemRanges
                    .Add(new UploadJobItemRange()
                    {
                        UploadJobItem = jobItem,
                        Length = response.RangeLength,
                        Start = response.RangeStart,
                        PartNumber = response.PartNumber
                    });
            }

        }
        #endregion
    }
}
