/*
 * Holds the required BackBlaze account id, application key and bucket name for a snapshot, each
 * mapped to a same-named column. It derives from the general SnapshotSettings base.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.BackBlaze
{
    public class BackBlazeAuthSnapshotSettings : SnapshotSettings
    {
        [Column("AccountId"), Required]
        public string AccountId { get; set; }

        [Column("ApplicationKey"), Required]
        public string ApplicationKey { get; set; }

        [Column("BucketName"), Required]
        public string BucketName { get; set; }
    }
}
