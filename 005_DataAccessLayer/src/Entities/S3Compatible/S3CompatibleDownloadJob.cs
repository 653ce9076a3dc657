using System.ComponentModel.DataAnnotations.Schema;
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.S3Compatible
{
    /// <summary>
    /// Adds a progress-state property holding the Common model enum value.
    /// </summary>
    public class S3CompatibleDownloadJob : S3DownloadJob
    {
        /// <summary>
        /// Gets or sets the state of the download progress.
        /// </summary>
        /// <value>
        /// The state of the download progress.
        /// </value>
        public Common.Models.S3Compatible.S3CompatibleDownloadProgressState S3CompatibleDownloadProgressState { get; set; }
    }

    /// <summary>
    /// Represents S3Compatible object storage download progress state object. Used to properly save retrieved object in database
    /// </summary>
    /// <seealso cref="DataAccessLayer.Enums.EnumBase{OneDriveDownloadProgressState}" />
    [Table("S3CompatibleDownloadProgressState")]
    public class S3CompatibleDownloadProgressState : Enums.EnumBase<Common.Models.S3Compatible.S3CompatibleDownloadProgressState>, IDbEntity
    {
    }
}
