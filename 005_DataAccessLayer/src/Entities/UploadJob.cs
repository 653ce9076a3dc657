using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents upload job for particular snapshot
    /// </summary>
    [Table("UploadJob")]
    public class UploadJob:OneTimeJob
    {
        /// <summary>
        /// Gets or sets the upload snapshot.
        /// </summary>
        /// <value>
        /// The upload snapshot.
        /// </value>
        [Required]
        public Snapshot UploadSnapshot { get; set; }

        /// <summary>
        /// Gets or sets the upload job items.
        /// </summary>
        /// <value>
        /// The upload job items.
        /// </value>
        public virtual ICollection<UploadJobItem> UploadJobItems { get; set; }

        
    }
}
