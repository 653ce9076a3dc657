using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents job item
    /// </summary>
    [Table("UploadJobItem")]
    public class UploadJobItem : IDbEntity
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
        /// Gets or sets the upload job.
        /// </summary>
        /// <value>
        /// The upload job.
        /// </value>
        [Required]
        public virtual UploadJob UploadJob { get; set; }

        /// <summary>
        /// Gets or sets the replication item.
        /// </summary>
        /// <value>
        /// The replication item.
        /// </value>
        [Required]
        public virtual ReplicationItem ReplicationItem { get; set; }

        /// <summary>
        /// Gets or sets the upload job item ranges.
        /// </summary>
        /// <value>
        /// The upload job item ranges.
        /// </value>
        public virtual ICollection<UploadJobItemRange> UploadJobItemRanges { get; set; }

        /// <summary>
        /// Gets or sets the size of the upload chunk.
        /// </summary>
        /// <value>
        /// The size of the upload chunk.
        /// </value>
        public long UploadChunkSizeBytes { get; set; }

        /// <summary>
        /// Gets or sets the upload identifier.
        /// </summary>
        /// <value>
        /// The upload identifier.
        /// </value>
        public string UploadId { get; set; }

        /// <summary>
        /// Gets or sets the upload progress percent.
        /// </summary>
        /// <value>
        /// The upload progress percent.
        /// </value>
        public double UploadProgressPercent { get; set; }

        /// <summary>
        /// Gets or sets the upload progress bytes.
        /// </summary>
        /// <value>
        /// The upload progress bytes.
        /// </value>
        public double UploadProgressBytes { get; set; }

    }
}
