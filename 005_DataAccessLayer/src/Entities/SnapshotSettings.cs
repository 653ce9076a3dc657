using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// In this class common snapshot settings are defined
    /// </summary>
    [Table("SnapshotSettings")]
    public class SnapshotSettings : IDbEntity
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Key]
        public int Id { get; set; }
    }
}
