namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Reply of b2_get_upload_part_url: where to send the parts of one large file, and the token
    /// that goes with that address (not the account token).
    /// </summary>
    public class BackBlazeGetUploadPartUrlResponse
    {
        public string UploadUrl { get; set; }

        public string AuthorizationToken { get; set; }
    }
}
