/*
 * Extends the general DownloadJob with a BackBlaze progress state typed from Common.Models.
 */
using Common.Models.BackBlaze;

namespace DataAccessLayer.Entities.BackBlaze
{
    public class BackBlazeDownloadJob : DownloadJob
    {
        public Common.Models.BackBlaze.BackBlazeDownloadProgressState BackBlazeDownloadProgressState { get; set; }
    }
}
