using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents job upload for item range
    /// </summary>
    [Table("UploadJobItemRange")]
    public class UploadJobItemRange : IDbEntity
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
        /// Gets or sets the upload job item.
        /// </summary>
        /// <value>
        /// The upload job item.
        /// </value>
        [Required]
        public virtual UploadJobItem UploadJobItem { get; set; }
        /// <summary>
        /// Gets or sets the part number.
        /// </summary>
        /// <value>
        /// The part number.
        /// </value>
        public int PartNumber { get; set; }

        /// <summary>
        /// Gets or sets the start.
        /// </summary>
        /// <value>
        /// The start.
        /// </value>
        public long Start { get; set; }

        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public long Length { get; set; }

        /// <summary>
        /// Gets or sets the block identifier.
        /// </summary>
        /// <value>
        /// The block identifier.
        /// </value>
        public string BlockId { get; set; }

        
    }
}
