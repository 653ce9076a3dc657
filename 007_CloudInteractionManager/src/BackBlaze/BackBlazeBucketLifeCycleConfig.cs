/*
 * Lifecycle settings for a bucket: nullable day counts for hiding and then deleting files whose
 * names match the prefix.
 */
namespace CloudInteractionManager.BackBlaze
{
    public class BackBlazeBucketLifeCycleConfig
    {
        public string BucketName { get; set; }

        public int? DaysFromHidingToDeleting { get; set; }

        public int? DaysFromUploadingToHiding { get; set; }

        public string FileNamePrefix { get; set; }
    }
}
