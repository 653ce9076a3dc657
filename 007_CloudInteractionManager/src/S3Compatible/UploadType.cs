/*
 * Picks the S3 upload path; TransferUtility starts at 1, so Multipart is 2 and
 * default(UploadType), 0, names no member.
 */
namespace CloudInteractionManager.S3Compatible
{
    public enum UploadType
    {
        TransferUtility = 1,
        Multipart
    }
}
