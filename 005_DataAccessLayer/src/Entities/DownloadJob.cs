using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents Download job and its items - Snapshot ReplicationItems
    /// </summary>
    [Table("DownloadJob")]
    public class DownloadJob:OneTimeJob
    {
        /// <summary>
        /// Gets or sets the download snapshot.
        /// </summary>
        /// <value>
        /// The download snapshot.
        /// </value>
        [Required]
        public Snapshot DownloadSnapshot { get; set; }

        /// <summary>
        /// Gets or sets the download job items.
        /// </summary>
        /// <value>
        /// The download job items.
        /// </value>
        public virtual ICollection<DownloadJobItem> DownloadJobItems { get; set; }
    }
}
