using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents item that was replicated in the cloud
    /// </summary>
    [Table("ReplicationItem")]
    public class ReplicationItem : IDbEntity
    {

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        [Required]
        [MaxLength(1000)]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>
        /// The size.
        /// </value>
        [Required]
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the replication item location.
        /// </summary>
        /// <value>
        /// The replication item location.
        /// </value>
        [Required]
        public ReplicationItemLocationEnum Location { get; set; }

        /// <summary>
        /// Gets or sets the snapshot.
        /// </summary>
        /// <value>
        /// The snapshot.
        /// </value>
        public virtual Snapshot Snapshot { get; set; }

        
    }
}
