using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Enums
{
#pragma warning disable CA1000 // Do not declare static members on generic types
    /// <summary>
    /// Base class for enum that should be persisted in database
    /// </summary>
    /// <typeparam name="TEnum">The type of the enum.</typeparam>
    public class EnumBase<TEnum> where TEnum : struct
#pragma warning restore CA1000 // Do not declare static members on generic types
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public virtual int Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [Required]
        [MaxLength(100)]
        public virtual string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        [MaxLength(100)]
        public virtual string Description { get; set; }
    }
}
