/*
 * Reads, updates and deletes replication items, snapshots and snapshot settings. Each operation
 * opens its own CloudReplicatorContext, directly or through the private lookup helper, wraps it in
 * GenericRepository instances and disposes it before returning, so returned entities are no longer
 * attached to a context and updates attach the passed-in objects to a fresh one. The logger is the
 * only state shared between calls. Every caught exception is passed to DALHelper.ProcessException
 * and the exception it returns is thrown. Snapshot reads load related data while the context is
 * still open, because it cannot be loaded once the method has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Extensions;
using Common.Helpers;
using Common.Interfaces;
using DataAccessLayer.Entities;
using DataAccessLayer.Helpers;
using DataAccessLayer.Interfaces;
using DataAccessLayer.Repositories;
using Microsoft.EntityFrameworkCore;

namespace DataAccessLayer.UnitOfWorks
{
    public class ReplicationUnitOfWork : IReplicationUnitOfWork
    {
        /// <summary>
        /// Set once in the constructor and used by every method for progress logging and by
        /// DALHelper.ProcessException for failures.
        /// </summary>
        private ILog logger;

        public ReplicationUnitOfWork(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Matches items whose Id is in ids, so an empty list returns an empty list and duplicate
        /// ids still yield each item once, e.g. ids [3, 3, 7] gives items 3 and 7 if both exist.
        /// </summary>
        public List<ReplicationItem> GetReplicationItems(List<int> ids)
        {
            logger.LogInfo("DAL:Getting replication items by id: " + ids.IEnumerableToString());

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    var replicationItemRepository = new GenericRepository<ReplicationItem>(localReplicatorContext);

                    // The Snapshot navigation is passed to FindBy with the filter, and ToList runs
                    // the query before the using block disposes the context.
                    var replicationItems = 
                        replicationItemRepository
                        .FindBy(
                            i => ids.Contains(i.Id),
                            i => i.Snapshot)
                        .ToList();

                    return replicationItems;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(GetReplicationItems));
            }
        }


        /// <summary>
        /// The settings object comes from the caller, so Modify attaches it to this new context
        /// before SaveChanges writes it.
        /// </summary>
        public void UpdateSnapshotSettings(SnapshotSettings snapshotSettings)
        {
            logger.LogInfo($"DAL:{nameof(UpdateSnapshotSettings)}. Id: {snapshotSettings.Id}");

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    var snapshotSettingsRepository = new GenericRepository<SnapshotSettings>(localReplicatorContext);

                    snapshotSettingsRepository.Modify(snapshotSettings);

                    localReplicatorContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(UpdateSnapshotSettings));
            }

        }

        /// <summary>
        /// Same attach-and-save pattern as UpdateSnapshotSettings, applied to a single replication
        /// item.
        /// </summary>
        public void UpdateReplicationItem(ReplicationItem replicationItem)
        {
            logger.LogInfo($"DAL:Updating replication item. Id: {replicationItem.Id}");

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    var replicationItemRepository = new GenericRepository<ReplicationItem>(localReplicatorContext);

                    replicationItemRepository.Modify(replicationItem);

                    localReplicatorContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(UpdateReplicationItem));
            }
        }

        /// <summary>
        /// Updates replication items. This new implementation sets
        /// ChangeTracker.AutoDetectChangesEnabled = false. This increases the performance
        /// </summary>
        /// <param name="replicationItems"></param>
        public void UpdateReplicationItem(List<ReplicationItem> replicationItems)
        {
            logger.LogInfo($"DAL:Updating replication item. Ids: " + replicationItems.Select(s=>s.Id).IEnumerableToString());

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    // Disable ChangeTracker.AutoDetectChangesEnabled
                    localReplicatorContext.ChangeTracker.AutoDetectChangesEnabled = false;

                    // Automatic change detection stays off while the whole range is attached by
                    // ModifyRange.
                    var replicationItemRepository = new GenericRepository<ReplicationItem>(localReplicatorContext);
                
                    replicationItemRepository.ModifyRange(replicationItems);

                    // Pass ChangeTracker.AutoDetectChangesEnabled = true back
                    localReplicatorContext.ChangeTracker.AutoDetectChangesEnabled = true;
                    // The flag is switched back on first because EF Core's SaveChanges only runs
                    // change detection when AutoDetectChangesEnabled is true, so every attached
                    // item's state is still detected once before saving.
                    localReplicatorContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(UpdateReplicationItem));
            }
        }

        /// <summary>
        /// Uses the base Snapshot type, so any snapshot whose Id is in ids is returned whatever its
        /// derived type.
        /// </summary>
        public List<Snapshot> GetSnapshots(List<int> ids)
        {
            return GetSnapshots<Snapshot>(ids);
        }

        public List<int> GetSnapshotsIds<TSnapshot>() where TSnapshot : Snapshot
        {
            logger.LogInfo("ReplicationUnitOfWork::GetSnapshotsIds. Type: "+typeof(TSnapshot).Name);

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    var snapshotsRepository = new GenericRepository<TSnapshot>(localReplicatorContext);

                    // Only the Id column is projected, so no snapshot entities are loaded to get
                    // the list.
                    var snapshotIds = snapshotsRepository.GetAll().Select(s=>s.Id).ToList();

                    return snapshotIds.ToList();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(GetSnapshotsIds));
            }
        }

        /// <summary>
        /// The repository is typed by TSnapshot, so only snapshots of that type with a matching Id
        /// are returned, each with ReplicationItems requested through FindBy.
        /// </summary>
        public List<TSnapshot> GetSnapshots<TSnapshot>(List<int> ids) where TSnapshot : Snapshot
        {
            logger.LogInfo("ReplicationUnitOfWork::GetSnapshots. Type: " + typeof(TSnapshot).Name + ", ids: " + ids.IEnumerableToString());

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    var snapshotsRepository = new GenericRepository<TSnapshot>(localReplicatorContext);

                    var snapshots =
                        snapshotsRepository
                            .FindBy(r=>ids.Contains(r.Id), r=>r.ReplicationItems)
                            .ToList();

                    // Forcing etities upload
                    foreach (var snapshot in snapshots)
                    {
                        // This helper is given the open context, so it must run inside the using
                        // block, before the snapshots are returned.
                        DALSnapshotsHelper.LoadAdditionalparametersForCurrentSnapshot(snapshot, localReplicatorContext);
                    }

                    // The found ids are logged only when at least one snapshot matched.
                    if (snapshots.Any())
                    {
                        logger.LogInfo($"{typeof(TSnapshot).Name} id's: {snapshots.Select(s => s.Id).IEnumerableToString()}");
                    }

                    return snapshots;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(GetSnapshots));
            }
        }

        public void UpdateSnapshot(Snapshot snapshot)
        {
            logger.LogInfo($"DAL:{nameof(UpdateSnapshot)}. Id: {snapshot.Id}");

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    // The repository is typed as the base Snapshot whatever the runtime type of
                    // the argument.
                    var snapshotRepository = new GenericRepository<Snapshot>(localReplicatorContext);

                    snapshotRepository.Modify(snapshot);

                    localReplicatorContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(UpdateSnapshot));
            }

        }

        public Snapshot DeleteSnapshot<TSnapshotSettings>(Snapshot snapshot) where TSnapshotSettings : SnapshotSettings
        {
            logger.LogInfo($"DAL:Delete snapshot. Id: {snapshot.Id}");

            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    // All repositories share one context so that every delete below is saved
                    // together by the single SaveChanges.
                    var snapshotRepository = new GenericRepository<Snapshot>(localReplicatorContext);
                    var replicationItemRepository = new GenericRepository<ReplicationItem>(localReplicatorContext);
                    var uploadJobRepository = new GenericRepository<UploadJob>(localReplicatorContext);
                    var uploadJobItemRepository = new GenericRepository<UploadJobItem>(localReplicatorContext);
                    var downloadJobRepository = new GenericRepository<DownloadJob>(localReplicatorContext);
                    var downloadJobItemRepository = new GenericRepository<DownloadJobItem>(localReplicatorContext);

                    // Download jobs that point at this snapshot are found first so that their
                    // items can be removed before the jobs themselves.
                    var downloadJobs = downloadJobRepository.FindBy(j => j.DownloadSnapshot.Id == snapshot.Id);
                    if (downloadJobs.Any())
                    {
                        var downloadJobsIds = downloadJobs.Select(j => j.Id);

                        // Items are matched by their job's Id being among the ids of the jobs
                        // found above.
                        downloadJobItemRepository
                            .FindBy(i => downloadJobsIds.Contains(i.DownloadJob.Id))
                            .ForEachWithIndex((ji, i)=> downloadJobItemRepository.Delete(ji));

                        downloadJobs.ForEachWithIndex((j, i) => downloadJobRepository.Delete(j));
                    }


                    // Upload jobs and their items are removed in the same order as the download
                    // jobs.
                    var uploadJobs = uploadJobRepository.FindBy(j => j.UploadSnapshot.Id == snapshot.Id);
                    if (uploadJobs.Any())
                    {
                        var uploadJobsIds = uploadJobs.Select(j => j.Id);

                        uploadJobItemRepository
                            .FindBy(i => uploadJobsIds.Contains(i.UploadJob.Id))
                            .ForEachWithIndex((ji, i) => uploadJobItemRepository.Delete(ji));

                        uploadJobs.ForEachWithIndex((j, i) => uploadJobRepository.Delete(j));
                    }

                    // Only items present in snapshot.ReplicationItems are deleted, so the caller
                    // should pass a snapshot whose items were loaded, as GetSnapshots and
                    // FindSnapshotByItemPathImpl return.
                    snapshot.ReplicationItems.ForEachWithIndex((ri, i) =>
                    {
                        replicationItemRepository.Delete(ri);
                    });

                    // The cast throws InvalidCastException when the snapshot's settings are not a
                    // TSnapshotSettings, and that exception is handled by the catch below.
                    new GenericRepository<TSnapshotSettings>(localReplicatorContext).Delete((TSnapshotSettings)snapshot.SnapshotSettings);

                    // The snapshot is removed last, after every row above that refers to it.
                    snapshotRepository.Delete(snapshot);

                    // One SaveChanges writes all the deletions queued above.
                    localReplicatorContext.SaveChanges();

                    // The same instance that was passed in is returned.
                    return snapshot;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(DeleteSnapshot));
            }
        }

        public SnapshotSettings AddAuthSnapshotSettings<TSnapshotSettings>(SnapshotSettings credentials) where TSnapshotSettings : SnapshotSettings
        {
            try
            {
                DALSnapshotsHelper.LogSnapshotSettings(logger, credentials);

                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    var accountRepository = new GenericRepository<TSnapshotSettings>(localReplicatorContext);

                    // A settings object of another type is rejected before anything is added to
                    // the context; that exception is caught below and passed to ProcessException
                    // once more.
                    if (credentials as TSnapshotSettings == null)
                    {
                        throw DALHelper.ProcessException(logger, new Exception($"Invalid snapshot settings type: {credentials.GetType()}. Expected: {typeof(TSnapshotSettings).Name}"), nameof(AddAuthSnapshotSettings));
                    }

                    // The value the repository's Add returns is what this method returns, after
                    // SaveChanges has run.
                    var result = accountRepository.Add((TSnapshotSettings)credentials);
                    localReplicatorContext.SaveChanges();

                    return result;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(AddAuthSnapshotSettings));
            }
        }


        public Snapshot GetSnapshotByItemPath<TSnapshot>(string itemPath) where TSnapshot : Snapshot
        {
            logger.LogInfo($"GetSnapshotByItemPath. Getting snapshot of type {typeof(TSnapshot).Name} by path. Path: " + itemPath);
            // Whole paths are compared ordinal and case-insensitive, so a stored path
            // C:\Data\a.txt matches C:\data\A.TXT.
            return FindSnapshotByItemPathImpl<TSnapshot>(p => string.Compare(p, itemPath, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public Snapshot GetSnapshotByItemName<TSnapshot>(string itemName) where TSnapshot : Snapshot
        {
            logger.LogInfo($"GetSnapshotByItemName. Getting snapshot of type {typeof(TSnapshot).Name} by item name. Name: "+ itemName);
            // The item name is compared, case-insensitive, with the result of GetFileName on each
            // stored path rather than with the whole path.
            return FindSnapshotByItemPathImpl<TSnapshot>(p => string.Compare(p.GetFileName(), itemName, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Shared lookup for the two public path and name searches; the predicate receives each
        /// replication item's Path.
        /// </summary>
        private Snapshot FindSnapshotByItemPathImpl<TSnapshot>(Func<string, bool> predicate) where TSnapshot : Snapshot
        {
            try
            {
                using (var localReplicatorContext = new CloudReplicatorContext())
                {
                    var replicationItemRepository = new GenericRepository<ReplicationItem>(localReplicatorContext);

                    // AsEnumerable moves filtering to the client because predicate is a plain
                    // delegate, so items are read from the database in turn until the first one
                    // whose Path matches.
                    var replicationItem =
                        replicationItemRepository.FindBy(r => true)
                            .Include(r => r.Snapshot.ReplicationItems).AsEnumerable().FirstOrDefault(r => predicate(r.Path));

                    // Only the first matching item is checked; if it belongs to a snapshot of
                    // another type, or nothing matched, the method throws even when a later item
                    // belongs to a TSnapshot.
                    if (replicationItem?.Snapshot is TSnapshot)
                    {
                        logger.LogInfo($"Snapshot {replicationItem.Snapshot.Id} was found");
                    }
                    else
                    {
                        var message = $"Snapshot was not found";
                        logger.LogInfo(message);
                        // This exception is caught by the catch below and passed to
                        // ProcessException like any other failure.
                        throw new Exception(message);
                    }
                    
                    // Settings are loaded while the context is still open, so the returned
                    // snapshot carries them after disposal.
                    DALSnapshotsHelper.LoadSnapshotSettingsForSnapshotOfType<TSnapshot>(localReplicatorContext, replicationItem);

					return replicationItem.Snapshot;
                }
            }
            catch (Exception ex)
            {
                throw DALHelper.ProcessException(logger, ex, nameof(FindSnapshotByItemPathImpl));
            }
        }
    }
}
