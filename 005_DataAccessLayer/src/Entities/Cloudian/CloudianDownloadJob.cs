using Common.Models.Cloudian;
using DataAccessLayer.Entities.S3Compatible.Base;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.Cloudian
{
    /// <summary>
    /// Adds a progress-state property holding the Common model enum value for Cloudian downloads.
    /// </summary>
    public class CloudianDownloadJob : S3DownloadJob
    {
        /// <summary>
        /// Gets or sets the state of the download progress.
        /// </summary>
        /// <value>
        /// The state of the download progress.
        /// </value>
        public Common.Models.Cloudian.CloudianDownloadProgressState CloudianDownloadProgressState { get; set; }
    }

    /// <summary>
    /// Represents Cloudian download progress state object. Used to properly save retrieved object in database
    /// </summary>
    /// <seealso cref="DataAccessLayer.Enums.EnumBase{OneDriveDownloadProgressState}" />
    [Table("CloudianDownloadProgressState")]
    public class CloudianDownloadProgressState : Enums.EnumBase<Common.Models.Cloudian.CloudianDownloadProgressState>, IDbEntity
    {
    }
}
