using DataAccessLayer.Entities;
using System.Collections.Generic;

namespace ReplicatorCommon
{
    /// <summary>
    /// Only one of Response or ResponsesList is set, depending on which constructor built the
    /// object; the other stays null.
    /// </summary>
    public class UploadItemResponse
    {
        /// <summary>
        /// Constructor for single response
        /// </summary>
        public UploadItemResponse(BaseReplicationItemUploadResponse response, UploadJobItem item)
        {
            // Single upload form; ResponsesList stays null, so callers must check which member is
            // filled.
            Response = response;
            Item = item;
        }

        /// <summary>
        /// Constructor for multipart response
        /// </summary>
        public UploadItemResponse(List<BaseReplicationItemUploadResponse> responses, UploadJobItem item)
        {
            // Multipart form; Response stays null here.
            ResponsesList = responses;
            Item = item;
        }

        /// <summary>
        /// Response that is relevant for single upload processes
        /// </summary>
        public BaseReplicationItemUploadResponse Response { get; set; }

        /// <summary>
        /// List of responses that is relevant for multipart upload processes
        /// </summary>
        public List<BaseReplicationItemUploadResponse> ResponsesList { get; set; }

        /// <summary>
        /// Uploaded file item
        /// </summary>
        public UploadJobItem Item { get; set; }
    }
}
