using DataAccessLayer.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.SimpleFileTransfer
{
    /// <summary>
    /// Credentials for file storage. Every column is Required, so all five values must be non-null
    /// when saved. The password is stored as given.
    /// </summary>
    public class SimpleFileTransferAuthSnapshotSettings : SnapshotSettings
    {
        /// <summary>
        /// Gets the login.
        /// </summary>
        /// <value>
        /// The login.
        /// </value>
        [Column("Login")]
        [Required]
        public string Login { get; set; }

        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        [Column("Password")]
        [Required]
        public string Password { get; set; }

        /// <summary>
        /// Gets the file path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        [Column("FileStoragePath")]
        [Required]
        public string FileStoragePath { get; set; }

        /// <summary>
        /// Gets the disk mark guid.
        /// </summary>
        /// <value>
        /// The disk mark guid.
        /// </value>
        [Column("DiskMarkGuid")]
        [Required]
        public string DiskMarkGuid { get; set; }

        /// <summary>
        /// Gets the disk mark text.
        /// </summary>
        /// <value>
        /// The disk mark text.
        /// </value>
        [Column("DiskMarkText")]
        [Required]
        public string DiskMarkText { get; set; }
    }
}
