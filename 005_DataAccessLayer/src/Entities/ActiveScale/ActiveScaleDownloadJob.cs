/*
 * Extends the S3 download job with an ActiveScale progress state. The property's type is the
 * Common.Models enum, not the same-named entity in this namespace.
 */
using Common.Models.ActiveScale;
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.ActiveScale
{
    public class ActiveScaleDownloadJob : S3DownloadJob
    {
        public Common.Models.ActiveScale.ActiveScaleDownloadProgressState ActiveScaleDownloadProgressState { get; set; }
    }
}
