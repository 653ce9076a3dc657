/*
 * Records download jobs, their per-file items and the byte ranges of each item in the database,
 * and reads them back. Each public method opens its own CloudReplicatorContext, builds
 * GenericRepository instances over it, does its work, saves once and disposes the context. Any
 * failure is passed with the method name to DALHelper.ProcessException, and the exception it
 * returns is thrown. Entities handed in or returned are therefore not tracked by any live context.
 * A job is created from a snapshot (either new replication items in recovery mode or a stored
 * snapshot id), then read by id or status, updated with progress, given ranges, and finally
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces;
using Common.Helpers;
using DataAccessLayer.Exceptions;
using DataAccessLayer.Entities;
using Microsoft.EntityFrameworkCore;
using DataAccessLayer.Helpers;
using DataAccessLayer.Interfaces;
using DataAccessLayer.Repositories;
using Common.Models;

namespace DataAccessLayer.UnitOfWorks
{
    public class DownloadJobUnitOfWork : IDownloadJobUnitOfWork
    {
        #region Constructors
        /// <summary>
        /// Set once by the constructor; used for every log line and handed to
        /// DALHelper.ProcessException on failure.
        /// </summary>
        private ILog logger;

        public DownloadJobUnitOfWork(ILog logger)
        {
            this.logger = logger;
        }
        #endregion Constructors

        public void ClearDownloadJobItemRanges(DownloadJobItem item)
        {
            logger.LogInfo(string.Format("ClearDownloadJobItemRanges. Item id {0}", item.Id));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<DownloadJobItem> downloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);

                    // Only item.Id is used; any other edits on the passed item are not saved.
                    // First throws when no item has this id, and that exception goes to the catch
                    // below.
                    var itemDb = downloadJobItemRepository.FindBy(ji => ji.Id == item.Id, ji => ji.DownloadJobItemRanges).First();

                    // Clear acts on the item loaded in this context together with its ranges.
                    // Whether the removed ranges are deleted or only unlinked depends on how the
                    // relationship is configured.
                    itemDb.DownloadJobItemRanges.Clear();

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "ClearDownloadJobItemRanges");
            }
        }


        public void DeleteDownloadJob(DownloadJob job)
        {
            logger.LogInfo(string.Format("Deleting download job {0} from db", job.Id));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<DownloadJobItem> dowbloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);
                    GenericRepository<DownloadJob> downloadJobRepository = new GenericRepository<DownloadJob>(context);

                    // The items must already be loaded on the job, for example by
                    // GetDownloadJobsById, which includes them. A null DownloadJobItems makes the
                    // foreach throw. Ranges are not deleted explicitly here.
                    foreach (var downloadJobItem in job.DownloadJobItems)
                    {
                        // Items are marked for deletion before the job, and one SaveChanges writes
                        // both, so the job and its items go together or not at all.
                        dowbloadJobItemRepository.Delete(downloadJobItem);
                    }

                    downloadJobRepository.Delete(job);

                    context.SaveChanges();
                }

                logger.LogInfo(string.Format("Job {0} deleted successfully", job.Id));
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "DeleteDownloadJob");
            }
        }

        public void AddDownloadJobItemRange(DownloadJobItem item, int partNumber, long rangeStart, long rangeLength)
        {
            logger.LogInfo(string.Format("AddDownloadJobItemRange. Adding download range (Part number: {0}, Start: {1}, Length: {2} to download job item {3}",
                partNumber, rangeStart, rangeLength, item.Id));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<DownloadJobItem> downloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);

                    // A fresh copy of the item is loaded in this context so the new range attaches
                    // to a tracked entity; the passed item supplies only its Id.
                    var itemDb = downloadJobItemRepository.FindBy(ji => ji.Id == item.Id, ji => ji.DownloadJobItemRanges).First();

                    // The range is appended to the ranges already stored. For example, part 2 with
                    // start 1048576 and length 524288 becomes one more row beside the existing
                    // ones.
                    itemDb.DownloadJobItemRanges.Add(new DownloadJobItemRange()
                    {
                        DownloadJobItem = itemDb,
                        Length = rangeLength,
                        Start = rangeStart,
                        PartNumber = partNumber
                    });

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "AddDownloadJobItemRange");
            }
        }

        public void AddDownloadJobItemRanges(DownloadJobItem item, List<ReplicationItemDownloadResponse> downloadResponses)
        {
            logger.LogInfo(string.Format("AddDownloadJobItemRanges. Adding download ranges to download job item {0}",
                item.Id));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<DownloadJobItem> downloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);

                    var itemDb = downloadJobItemRepository.FindBy(ji => ji.Id == item.Id, ji => ji.DownloadJobItemRanges).First();

                    // Adds one range per response in list order, keeping the existing ranges.
                    // Replacing them takes a ClearDownloadJobItemRanges call first. An empty list
                    // adds nothing and the save writes no new rows.
                    foreach (var downloadResponse in downloadResponses)
                    {
                        itemDb.DownloadJobItemRanges.Add(new DownloadJobItemRange()
                        {
                            DownloadJobItem = itemDb,
                            Length = downloadResponse.RangeLength,
                            Start = downloadResponse.RangeStart,
                            PartNumber = downloadResponse.PartNumber
                        });
                    }

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "AddDownloadJobItemRanges");
            }
        }


        public DownloadJob AddDownloadJobToDbRecoveryMode<TDownloadJob, TSnapshot, TSnapshotAuthSettings>(AuthModelBase credentials, IEnumerable<ReplicationItem> replicationItems)
            where TSnapshot : Snapshot, new()
            where TDownloadJob : DownloadJob, new()
            where TSnapshotAuthSettings : SnapshotSettings
        {
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    //create snapsot and download job
                    Snapshot snapshotToDownload = null;
                    DownloadJob downloadJob = null;

                    GenericRepository<ReplicationItem> replicationItemRepository = new GenericRepository<ReplicationItem>(context);

                    GenericRepository<Snapshot> snapshotRepository = new GenericRepository<Snapshot>(context);
                    GenericRepository<DownloadJob> downloadJobRepository = new GenericRepository<DownloadJob>(context);
                    GenericRepository<DownloadJobItem> downloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);


                    // The replication items arrive new and are added first, so the snapshot and
                    // the job items built below point at entities this context will insert.
                    replicationItemRepository.AddRange(replicationItems);

                    GenericRepository<TSnapshotAuthSettings> snapshotSettingsRepository = new GenericRepository<TSnapshotAuthSettings>(context);

                    // Settings are built from the credentials as TSnapshotAuthSettings and added
                    // so the snapshot can reference them.
                    TSnapshotAuthSettings snapshotSettings = DALSnapshotsHelper.GenerateSnapshotSettings<TSnapshotAuthSettings>(credentials);

                    snapshotSettingsRepository.Add(snapshotSettings);

                    snapshotToDownload
                        = DALSnapshotsHelper.CreateSnapshotOfType<TSnapshot, TSnapshotAuthSettings>(SnapshotLocationEnum.Cloud, replicationItems.ToList(), snapshotSettings);

                    // The snapshot is stored already marked Committed, with location Cloud set in
                    // the call above.
                    snapshotToDownload.SnapshotStatus = SnapshotStatusEnum.Committed;

                    snapshotRepository.Add(snapshotToDownload);

                    downloadJob = CreateDownloadJobOfType<TDownloadJob>(snapshotToDownload, JobStatusEnum.Created);


                    //add download job items
                    List<DownloadJobItem> downloadJobItems = CreateDownloadJobItems(downloadJob, snapshotToDownload.ReplicationItems);

                    downloadJobItemRepository.AddRange(downloadJobItems);

                    // The item list is set on the job here as well as each item pointing to the
                    // job, so the graph is linked from both sides before saving.
                    downloadJob.DownloadJobItems = downloadJobItems;

                    downloadJobRepository.Add(downloadJob);


                    // One SaveChanges inserts replication items, settings, snapshot, job and items
                    // together. The returned job carries the Id that is assigned on insert, which
                    // the log line then uses.
                    context.SaveChanges();

                    logger.LogInfo(string.Format("{0}. Download job id: {1}", "AddDownloadJobToDbRecoveryMode", downloadJob.Id));

                    return downloadJob;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "AddDownloadJobToDbRecoveryMode");
            }
        }


        public DownloadJob AddDownloadJobToDb<TSnapshot, TDownloadJob>(int snapshotId)
            where TSnapshot : Snapshot
            where TDownloadJob : DownloadJob, new()
        {
            logger.LogInfo("AddDownloadJobToDb. Requesting snapshot {0}", snapshotId);
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    DownloadJob downloadJob = null;

                    GenericRepository<Snapshot> snapshotRepository = new GenericRepository<Snapshot>(context);
                    GenericRepository<DownloadJob> downloadJobRepository = new GenericRepository<DownloadJob>(context);
                    GenericRepository<DownloadJobItem> downloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);

                    // First throws when no snapshot has this id. The replication items are loaded
                    // with it because the job items are built from them.
                    var snapshotFromDb = snapshotRepository.FindBy(s => s.Id == snapshotId, s => s.ReplicationItems).First();

                    // The snapshot is cast to TSnapshot so its SnapshotSettings reference can be
                    // loaded. A snapshot of another type makes the as cast give null, so TSnapshot
                    // must match the stored type.
                    context.Entry(snapshotFromDb as TSnapshot).Reference(s => s.SnapshotSettings).Load();

                    downloadJob = CreateDownloadJobOfType<TDownloadJob>(snapshotFromDb, JobStatusEnum.Created);

                    // Unlike recovery mode, the list is not assigned to
                    // downloadJob.DownloadJobItems; each item links to the job through its
                    // DownloadJob property.
                    List<DownloadJobItem> downloadJobItems = CreateDownloadJobItems(downloadJob, snapshotFromDb.ReplicationItems);

                    downloadJobItemRepository.AddRange(downloadJobItems);

                    downloadJobRepository.Add(downloadJob);


                    context.SaveChanges();

                    logger.LogInfo("Download job added. Download job id: {0}", downloadJob.Id);

                    return downloadJob;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "AddDownloadJobToDb");
            }
        }

        public List<DownloadJob> GetDownloadJobsBySnapshotId(int snapshotId)
        {
            logger.LogInfo(string.Format("DAL:Getting download jobs by snapshot id. Snapshot id: {0}", snapshotId));
            try
            {   
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<DownloadJob> downloadJobRepository = new GenericRepository<DownloadJob>(context);

                    // Jobs are matched through their snapshot navigation, and only
                    // DownloadSnapshot is included: items and snapshot settings are not loaded,
                    // unlike GetDownloadJobsById. ToList gives an empty list when nothing matches,
                    // and that list is returned without an error.
                    var downloadJobsDb = downloadJobRepository.FindBy(j => j.DownloadSnapshot.Id == snapshotId).Include(j => j.DownloadSnapshot).ToList();

                    if(downloadJobsDb != null && downloadJobsDb.Any())
                    {
                        var ids = downloadJobsDb.Select(e => e.Id).IEnumerableToString(", ");

                        logger.LogInfo("DAL:Getting download jobs by snapshot id. Job ids: " + ids);
                    }

                    return downloadJobsDb;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "GetDownloadJobsBySnapshotId");
            }
        }

        public List<TDownloadJob> GetDownloadJobsById<TDownloadJob, TSnapshot>(List<int> ids)
            where TDownloadJob : DownloadJob
            where TSnapshot : Snapshot
        {
            logger.LogInfo("DAL:Getting download jobs jobs of type {0} by ids: {1}", typeof(TDownloadJob).Name, ids.IEnumerableToString(", "));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<TDownloadJob> downloadJobRepository = new GenericRepository<TDownloadJob>(context);

                    // ids.Contains becomes a single set query on job Id. Ids with no matching job
                    // are skipped silently as long as at least one job is found.
                    var downloadJob = downloadJobRepository.FindBy(j => ids.Contains(j.Id))
                                        .Include(j => j.DownloadSnapshot)
                                        .Include(j => j.DownloadJobItems).ToList();

                    foreach (var j in downloadJob)
                    {
                        // Explicitly loads each job's snapshot settings while the context is still
                        // open, since the entities are returned after it is disposed.
                        LoadAdditionalparameters<TDownloadJob, TSnapshot>(j, context);
                    }

                    if(downloadJob.Any())
                    {
                        logger.LogInfo("{0} id's: {1}", typeof(TDownloadJob).Name, downloadJob.Select(s => s.Id).IEnumerableToString(", "));
                    }
                    else
                    {
                        // An empty result is turned into a DALException. The catch below still
                        // passes it through DALHelper.ProcessException like any other failure.
                        throw new DALException(string.Concat("DAL:GetDownloadJobsById exception: No any download jobs of type '",
                            typeof(DownloadJob).Name,
                            "' with id: ", ids.IEnumerableToString(", "), " found"));
                    }

                    return downloadJob;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "GetDownloadJobsById");
            }
        }


        public List<TDownloadJob> GetDownloadJobsByStatus<TDownloadJob, TSnapshot>(List<JobStatusEnum> jobStatuses)
            where TDownloadJob : DownloadJob
            where TSnapshot : Snapshot
        {
            logger.LogInfo("DownloadJobUnitOfWork::GetDownloadJobsByStatus download jobs by statuses: {0}", jobStatuses.IEnumerableToString(", "));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<TDownloadJob> downloadJobRepository = new GenericRepository<TDownloadJob>(context);

                    List<TDownloadJob> downloadJobs = new List<TDownloadJob>();

                    // Runs one query per status and concatenates the results. All queries share
                    // one context, so a status listed twice returns the same job instances again
                    // and they appear twice in the result. An empty status list gives an empty
                    // result without an error.
                    foreach (var status in jobStatuses)
                    {
                        // Each job is loaded with its snapshot and its items, and each item with
                        // its replication item and its ranges. That gives callers the full range
                        // state in one read.
                        var unJobs = downloadJobRepository.FindBy(j => j.Status == status)
                                        .Include(j => j.DownloadJobItems)
                                            .ThenInclude(di => di.ReplicationItem)
                                         .Include(j => j.DownloadJobItems)
                                            .ThenInclude(di => di.DownloadJobItemRanges)
                                         .Include(j => j.DownloadSnapshot).ToList();
                        foreach (var j in unJobs)
                        {
                            LoadAdditionalparameters<TDownloadJob, TSnapshot>(j, context);
                        }

                        downloadJobs.AddRange(unJobs);
                    }

                    logger.LogInfo("{0} jobs found.", downloadJobs.Count);

                    return downloadJobs;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "GetDownloadJobsByStatus");
            }
        }

        public void ModifyDownloadJob(DownloadJob job)
        {
            logger.LogInfo(string.Format("ModifyDownloadJob. Id: {0}", job.Id));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<DownloadJob> downloadJobRepository = new GenericRepository<DownloadJob>(context);

                    // The job comes from another, already disposed context, so it is handed to
                    // Modify in this new context before saving.
                    downloadJobRepository.Modify(job);

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "ModifyDownloadJob");
            }
        }

        public void ModifyDownloadJobItem(DownloadJobItem jobItem)
        {
            logger.LogInfo(string.Format("Modifying download job item {0}", jobItem.Id));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    GenericRepository<DownloadJobItem> downloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);

                    // Same as ModifyDownloadJob, but for a single job item passed in from outside.
                    downloadJobItemRepository.Modify(jobItem);

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "ModifyDownloadJobItem");
            }
        }

        public void ModifyDownloadJobItem(List<DownloadJobItem> jobItem)
        {
            logger.LogInfo("Modifying download job item " + jobItem.Select(s => s.Id).IEnumerableToString(", "));
            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    // Automatic change detection is off while the items are handed to ModifyRange,
                    // which can spare EF Core from rescanning tracked entities on each one.
                    context.ChangeTracker.AutoDetectChangesEnabled = false;

                    GenericRepository<DownloadJobItem> downloadJobItemRepository = new GenericRepository<DownloadJobItem>(context);

                    downloadJobItemRepository.ModifyRange(jobItem);

                    // Detection is switched back on before saving so SaveChanges runs it once over
                    // everything ModifyRange attached.
                    context.ChangeTracker.AutoDetectChangesEnabled = true;

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "ModifyDownloadJobItem");
            }
        }

        public void WriteDownloadProgressToDb(DownloadJob job, IEnumerable<DownloadJobItem> jobItems)
        {
            // The Select is lazy and only runs when the log line formats it. jobItems is
            // enumerated again by ModifyRange below, so it should yield the same items both times.
            var idsMsg = jobItems.Select(e => string.Format("{0} - {1}", e.Id, e.DownloadProgressPercent));

            logger.LogInfo("WriteDownloadProgressToDb. Updating download items progress. Ids: {0}", idsMsg.IEnumerableToStringForLog(", "));

            try
            {
                using (CloudReplicatorContext context = new CloudReplicatorContext())
                {
                    // Same pattern as the list overload of ModifyDownloadJobItem: detection stays
                    // off while attaching and is back on before SaveChanges.
                    context.ChangeTracker.AutoDetectChangesEnabled = false;


                    GenericRepository<DownloadJobItem> downloadJobRepository = new GenericRepository<DownloadJobItem>(context);

                    GenericRepository<DownloadJob> downloadRepository = new GenericRepository<DownloadJob>(context);

                    // The job and its items are saved in one SaveChanges, so job-level and
                    // item-level progress are written together or not at all.
                    downloadRepository.Modify(job);

                    downloadJobRepository.ModifyRange(jobItems);

                    context.ChangeTracker.AutoDetectChangesEnabled = true;

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, "WriteDownloadProgressToDb");
            }
        }

        #region Private Members
        private void LoadAdditionalparameters<TDownloadJob, TSnapshot>(DownloadJob downloadJob, CloudReplicatorContext ctx)
            where TDownloadJob : DownloadJob
            where TSnapshot : Snapshot
        {
            // The job is cast to TDownloadJob and its snapshot to TSnapshot so the
            // SnapshotSettings reference can be loaded on ctx. The caller passes its own open
            // context, and the snapshot must already be loaded on the job.
            ctx.Entry((downloadJob as TDownloadJob).DownloadSnapshot as TSnapshot).Reference(s => s.SnapshotSettings).Load();
        }

        private List<DownloadJobItem> CreateDownloadJobItems(DownloadJob job, IEnumerable<ReplicationItem> replicationItems)
        {
            // ToList builds new DownloadJobItem objects on every call. Each item links back to the
            // job, starts at zero bytes and zero percent, and has an empty range list ready for
            // the Add methods. Empty input gives an empty list.
            return replicationItems.Select(r => new DownloadJobItem
            {
                DownloadJob = job,
                ReplicationItem = r,
                DownloadProgressBytes = 0,
                DownloadProgressPercent = 0,
                DownloadJobItemRanges = new List<DownloadJobItemRange>()
            }).ToList();
        }

        private ReplicationItem CreateReplicationItem(string filePath, ReplicationItemLocationEnum location)
        {
            // Id 0 is the default key value, which EF Core treats as not yet assigned, so the item
            // is inserted as new. Size is read from the file at filePath when the item is built.
            return new ReplicationItem
            {
                Id = 0,
                Path = filePath,
                Location = location,
                Size = FileHelper.GetFileSize(filePath)
            };
        }

        private T CreateDownloadJobOfType<T>(Snapshot snapshot, JobStatusEnum jobStatus)
            where T : DownloadJob, new()
        {
            // The name joins the job type name and the snapshot name with an underscore. For
            // example, a type named MyDownloadJob and a snapshot named Nightly give
            // MyDownloadJob_Nightly.
            T downloadJob = new T()
            {
                Name = string.Format("{0}_{1}", typeof(T).Name, snapshot.Name),
                DownloadSnapshot = snapshot,
                Status = jobStatus
            };

            return downloadJob;
        }
        #endregion Private Members
    }
}
