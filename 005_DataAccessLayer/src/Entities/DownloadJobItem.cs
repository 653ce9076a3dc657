using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents Download job item - Snapshot ReplicationItem
    /// </summary>
    [Table("DownloadJobItem")]
    public class DownloadJobItem : IDbEntity
    {

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the download job.
        /// </summary>
        /// <value>
        /// The download job.
        /// </value>
        [Required]
        public virtual DownloadJob DownloadJob { get; set; }

        /// <summary>
        /// Gets or sets the replication item.
        /// </summary>
        /// <value>
        /// The replication item.
        /// </value>
        [Required]
        public virtual ReplicationItem ReplicationItem { get; set; }

        /// <summary>
        /// Gets or sets the download job item ranges.
        /// </summary>
        /// <value>
        /// The download job item ranges.
        /// </value>
        public virtual ICollection<DownloadJobItemRange> DownloadJobItemRanges { get; set; }

        /// <summary>
        /// Gets or sets the download progress percent.
        /// </summary>
        /// <value>
        /// The download progress percent.
        /// </value>
        public double DownloadProgressPercent { get; set; }

        /// <summary>
        /// Gets or sets the download progress bytes.
        /// </summary>
        /// <value>
        /// The download progress bytes.
        /// </value>
        public double DownloadProgressBytes { get; set; }

        /// <summary>
        /// Gets or sets the download chunk size bytes.
        /// </summary>
        /// <value>
        /// The download chunk size bytes.
        /// </value>
        public long DownloadChunkSizeBytes { get; set; }

        
    }
}
