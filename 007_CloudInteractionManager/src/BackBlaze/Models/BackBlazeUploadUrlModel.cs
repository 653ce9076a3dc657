namespace CloudInteractionManager.BackBlaze.EventsOperationsMetadata
{
    /// <summary>
    /// Reply of b2_get_upload_url: where to send one small file of the bucket, and the token that
    /// goes with that address (not the account token).
    /// </summary>
    public class BackBlazeUploadUrlModel
    {
        public string BucketId { get; set; }

        public string UploadUrl { get; set; }

        public string AuthorizationToken { get; set; }
    }
}
