/*
 * Finds Azure snapshots due for an access-tier change, or whose restore from archive has outlived
 * the allowed stay. It pages through Azure snapshots ten at a time, loading each one's settings
 * and replication items. Each snapshot is judged by its current tier, its creation date and its
 * configured day counts, where -1 and -2 are marker values. Any failure is logged and rethrown as
 * a DALException.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces;
using DataAccessLayer.Entities.Azure;
using DataAccessLayer.Enums;
using DataAccessLayer.Exceptions;
using DataAccessLayer.Interfaces;
using DataAccessLayer.Repositories;
using System;

namespace DataAccessLayer.UnitOfWorks
{
    public class AzureAccessTierUnitOfWork : IAzureAccessTierUnitOfWork
    {
        private ILog logger;
        public AzureAccessTierUnitOfWork(ILog log)
        {
            logger = log;
        }

        /// <summary>
        /// azureFileRestoreStayInDefault is the number of days after
        /// AzureLastRequestFromArchiveTime before a snapshot with that time is selected.
        /// </summary>
        public List<AzureSnapshot> GetAzureSnapshotToChangeAccessTier(int azureFileRestoreStayInDefault)
        {
            logger.LogInfo("ReplicationUnitOfWork::GetAzureSnapshotToChangeAccessTier");
            var result = new List<AzureSnapshot>();

            var currentPageResult = new List<AzureSnapshot>();

            try
            {
                using (CloudReplicatorContext dc = new CloudReplicatorContext())
                {
                    // Read once, so every page is judged against the same moment.
                    var currentTime = System.DateTime.Now;

                    var repo = new GenericRepository<AzureSnapshot>(dc);

                    // Each page starts from lastSnapshotId, which is moved to the highest Id seen
                    // plus one. The loop ends on the first page shorter than pageSize, so a total
                    // that is a multiple of ten costs one extra empty query.
                    var lastSnapshotId = 0;
                    var pageSize = 10;

                    do
                    {
                        currentPageResult = repo.GetNextEntities(lastSnapshotId, pageSize, ee => ee.SnapshotSettings, ee => ee.ReplicationItems).ToList();
                        foreach (var snapshot in currentPageResult)
                        {
                            // A snapshot whose settings are not AzureAuthSnapshotSettings throws
                            // InvalidCastException here, which leaves through the DALException
                            // path.
                            var azureSnapShotSettings = (AzureAuthSnapshotSettings)snapshot.SnapshotSettings;
                            // Snapshots with no archive request time go through the tier-age
                            // rules. Those with one go to the restore-stay check in the else
                            // branch.
                            if (!azureSnapShotSettings.AzureLastRequestFromArchiveTime.HasValue)
                            {
                                // Exclude None (tier not set) in all cases
                                if ((azureSnapShotSettings.AzureAccessTierLocation != AzureAccessTierLocationEnum.None
                                    // Exclude cases for Archive
                                    && azureSnapShotSettings.AzureAccessTierLocation != AzureAccessTierLocationEnum.Archive))
                                {
                                    // .Value throws when DaysFromHotToCool is null. A -1 on a Hot
                                    // snapshot means it is skipped, while on a Cool snapshot the
                                    // Hot days count as zero.
                                    int daysFromHotToCool = azureSnapShotSettings.DaysFromHotToCool.Value;
                                    if (daysFromHotToCool == -1) //Null value     
                                    {
                                        if (azureSnapShotSettings.AzureAccessTierLocation == AzureAccessTierLocationEnum.Hot)
                                            continue;
                                        else
                                            daysFromHotToCool = 0;
                                    }

                                    if (daysFromHotToCool == -2) //Is an Archive assigned blob
                                    {
                                        daysFromHotToCool = 0;
                                    }

                                    int daysFromCoolToArchive = azureSnapShotSettings.DaysFromCoolToArchive.Value;
                                    if (
                                        daysFromCoolToArchive == -1
                                        && azureSnapShotSettings.AzureAccessTierLocation == AzureAccessTierLocationEnum.Cool

                                        )//Null value, but is not an Archive assigned blob
                                    {
                                        continue;
                                    }
                                    if (daysFromCoolToArchive == -2) //Is an Archive assigned blob
                                    {
                                        daysFromCoolToArchive = 0;
                                    }




                                    // Hot is due once CreationDate plus the Hot days has passed,
                                    // and Cool once CreationDate plus both day counts has passed.
                                    // Example: a Cool snapshot with 30 and 60 days is selected
                                    // more than 90 days after creation.
                                    if (
                                        (azureSnapShotSettings.AzureAccessTierLocation == AzureAccessTierLocationEnum.Hot && snapshot.CreationDate.AddDays(daysFromHotToCool) < currentTime)
                                        || (azureSnapShotSettings.AzureAccessTierLocation == AzureAccessTierLocationEnum.Cool && snapshot.CreationDate.AddDays(daysFromHotToCool + daysFromCoolToArchive) < currentTime))
                                    {
                                        // Adds the snapshot only if no entry with the same Id is
                                        // already in the result. The restore branch below adds
                                        // without this check.
                                        if (result.All(s => s.Id != snapshot.Id))
                                        {
                                            result.Add(snapshot);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Example: a request time on day 10 with
                                // azureFileRestoreStayInDefault 7 selects the snapshot after day
                                // 17, whatever its tier.
                                if (azureSnapShotSettings.AzureLastRequestFromArchiveTime.Value.AddDays(azureFileRestoreStayInDefault) < currentTime)
                                {
                                    result.Add(snapshot);
                                }
                            }
                        }

                        if (currentPageResult.Any())
                        {//We run till we get the last one by default
                            // OrderBy makes the next start the highest Id on this page plus one,
                            // even if the page came back unordered.
                            lastSnapshotId = currentPageResult.OrderBy(e => e.Id).LastOrDefault().Id + 1;
                        }
                    } while (currentPageResult.Count() == pageSize);

                    return result;
                }
            }
            catch (Exception e)
            {
                throw DALHelper.ProcessException(logger, e, "GetAzureSnapshotToChangeAccessTier");
            }
        }
    }
}
