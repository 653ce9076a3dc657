using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents Snapshot
    /// </summary>
    [Table("Snapshot")]
    public class Snapshot : IDbEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Snapshot"/> class.
        /// </summary>
        public Snapshot()
        {
            // Starts with an empty collection so items can be added before EF Core populates it.
            ReplicationItems = new List<ReplicationItem>();
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [MaxLength(1000)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the snapshot status.
        /// </summary>
        /// <value>
        /// The snapshot status.
        /// </value>
        public SnapshotStatusEnum SnapshotStatus { get; set; }

        /// <summary>
        /// Gets or sets the snapshot location.
        /// </summary>
        /// <value>
        /// The snapshot location.
        /// </value>
        public SnapshotLocationEnum SnapshotLocation { get; set; }

        /// <summary>
        /// Gets or sets the creation date.
        /// </summary>
        /// <value>
        /// The creation date.
        /// </value>
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Gets or sets the snapshot settings.
        /// </summary>
        /// <value>
        /// The snapshot settings.
        /// </value>
        public virtual SnapshotSettings SnapshotSettings { get; set; }

        /// <summary>
        /// Gets or sets the replication items.
        /// </summary>
        /// <value>
        /// The replication items.
        /// </value>
        public virtual ICollection<ReplicationItem> ReplicationItems { get; set; }
    }
}
