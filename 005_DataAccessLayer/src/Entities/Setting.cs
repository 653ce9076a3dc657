using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents application setting
    /// </summary>
    [Table("Setting")]
    public class Setting : IDbEntity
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
        /// Gets or sets the name of the setting.
        /// </summary>
        /// <value>
        /// The name of the setting.
        /// </value>
        [MaxLength(1000)]
        public string SettingName { get; set; }

        /// <summary>
        /// Gets or sets the setting value.
        /// </summary>
        /// <value>
        /// The setting value.
        /// </value>
        [MaxLength(1000)]
        public string SettingValue { get; set; }
    }
}
