/*
 * Groups the credentials, file path and cancellation token that describe one item restored to
 * S3-compatible storage.
 */
using Common.Models.S3Compatible;
using System.Threading;

namespace CloudInteractionManager.S3CompatibleBase.S3
{
    public class ItemRestoredToS3Model
    {
        public S3AuthModelBase AuthenticationSettings { get; set; }

        public string FilePath { get; set; }

        public CancellationToken CancellationToken { get; set; }
    }
}
