using Common.Models;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Upload parameters of one file. UploadId is the id of an unfinished large file to continue;
    /// empty starts a new upload.
    /// </summary>
    public class BackBlazeUploadAdditionalParameters : UploadAdditionalParameters
    {
        public string UploadId { get; set; }
    }
}
