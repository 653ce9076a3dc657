/*
 * Holds the Azure account, container, region, access-tier and tier-timing settings for a snapshot.
 * It derives from the general SnapshotSettings, not from the S3 settings base. Every property
 * carries Required, and the ones with a Column attribute map to a column of the same name.
 */
using DataAccessLayer.Entities.S3Compatible.Base;
using DataAccessLayer.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.Azure
{
    public class AzureAuthSnapshotSettings : SnapshotSettings
    {
        [Column("ContainerName"), Required]
        public string ContainerName { get; set; }

        [Column("AccountKey"), Required]
        public string AccountKey { get; set; }

        [Column("AccountName"), Required]
        public string AccountName { get; set; }

        /// <summary>
        /// Stored as the enum value itself, not as a reference to the AzureAccessTierLocation
        /// lookup entity.
        /// </summary>
        [Required]
        public virtual AzureAccessTierLocationEnum AzureAccessTierLocation { get; set; }

        [Column("LoginRegion"), Required]
        public string LoginRegion { get; set; }

        [Required]
        public DateTime? AzureLastRequestFromArchiveTime { get; set; }

        [Column("DaysFromHotToCool"), Required]
        public int? DaysFromHotToCool { get; set; }

        [Column("DaysFromCoolToArchive"), Required]
        public int? DaysFromCoolToArchive { get; set; }
    }
}
