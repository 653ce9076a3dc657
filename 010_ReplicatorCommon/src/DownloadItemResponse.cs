using DataAccessLayer.Entities;
using System.Collections.Generic;
using System.Linq;

namespace ReplicatorCommon
{
    /// <summary>
    /// Groups all part responses of one download with its job item.
    /// </summary>
    public class DownloadItemResponse
    {
        /// <summary>
        /// The list is stored as given and not copied, so later changes by the caller show through
        /// Responses.
        /// </summary>
        public DownloadItemResponse(List<BaseReplicationItemDownloadResponse> responses, DownloadJobItem item)
        {
            Responses = responses;
            Item = item;
        }

        /// <summary>
        /// List of responses related to downloaded parts of file
        /// </summary>
        public List<BaseReplicationItemDownloadResponse> Responses { get; set; }

        /// <summary>
        /// Downloaded file item
        /// </summary>
        public DownloadJobItem Item { get; set; }

        /// <summary>
        /// Last Response with max progress
        /// </summary>
        public BaseReplicationItemDownloadResponse LastResponse
        {
            // Throws if Responses is null, and Last throws on an empty list, so at least one part
            // response must exist before reading this.
            get
            {
                // Ties on ProgressPercent keep their list order because OrderBy is stable, so the
                // later of equal entries wins.
                return Responses.OrderBy(r => r.ProgressPercent).Last();
            }
        }
    }
}
