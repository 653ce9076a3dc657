/*
 * Result of uploading one part: its file id, part number, byte length and content SHA-1.
 */
namespace CloudInteractionManager.BackBlaze
{
    public class BackBlazeB2UploadPartResponse
    {
        public string? FileId { get; set; }

        public int PartNumber { get; set; }

        public long ContentLength { get; set; }

        public string? ContentSha1 { get; set; }
    }
}
