/*
 * Upload options: an integer part size, job meta info and file path.
 */
namespace Common.Models
{
    public class UploadAdditionalParameters
    {
        public long PartSize { get; set; }
        public string JobMetaInfo { get; set; }
        public string FilePath { get; set; }
    }
}
