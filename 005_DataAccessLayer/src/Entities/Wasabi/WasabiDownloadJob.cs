using Common.Models.Wasabi;
using DataAccessLayer.Entities.S3Compatible.Base;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.Wasabi
{
    /// <summary>
    /// Adds a progress-state property holding the Common model enum. The enum is not a navigation
    /// to the lookup entity declared below.
    /// </summary>
    public class WasabiDownloadJob : S3DownloadJob
    {
        /// <summary>
        /// Gets or sets the state of the download progress.
        /// </summary>
        /// <value>
        /// The state of the download progress.
        /// </value>
        public Common.Models.Wasabi.WasabiDownloadProgressState WasabiDownloadProgressState { get; set; }
    }

    /// <summary>
    /// Represents Wasabi download progress state object. Used to properly save retrieved object in database
    /// </summary>
    /// <seealso cref="DataAccessLayer.Enums.EnumBase{OneDriveDownloadProgressState}" />
    [Table("WasabiDownloadProgressState")]
    public class WasabiDownloadProgressState : Enums.EnumBase<Common.Models.Wasabi.WasabiDownloadProgressState>, IDbEntity
    {
    }
}
