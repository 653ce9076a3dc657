/*
 * Extends the shared upload parameters with the part numbers already uploaded and the multipart
 * upload id.
 */
using Common.Models;
using System.Collections.Generic;

namespace CloudInteractionManager.S3CompatibleBase.S3
{
    public class S3UploadAdditionalParameters : UploadAdditionalParameters
    {
        public List<int> UploadedParts { get; set; }

        public string UploadId { get; set; }
    }
}
