using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.SimpleFileTransfer
{
    /// <summary>
    /// Represents Simple File Transfer download job - ReplicationItems
    /// </summary>
    public class SimpleFileTransferDownloadJob : DownloadJob
    {
        /// <summary>
        /// Gets or sets the state of the simple file transfer download progress.
        /// </summary>
        /// <value>
        /// The state of the simple file transfer download progress.
        /// </value>
        public Common.Models.SimpleFileTransfer.SimpleFileTransferDownloadProgressState SimpleFileTransferDownloadProgressState { get; set; }
    }

    /// <summary>
    /// Represents Download progress state used to track current download progress
    /// </summary>
    /// <seealso cref="Enums.EnumBase{SimpleFileTransferDownloadProgressState}" />
    [Table("SimpleFileTransferDownloadProgressState")]
    public class SimpleFileTransferDownloadProgressState : Enums.EnumBase<Common.Models.SimpleFileTransfer.SimpleFileTransferDownloadProgressState>, IDbEntity
    {
    }
}
