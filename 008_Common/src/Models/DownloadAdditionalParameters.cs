/*
 * Download options: job meta info, file path, an integer part size, and the numbers of parts
 * already downloaded.
 */
using System.Collections.Generic;

namespace Common.Models
{
    public class DownloadAdditionalParameters
    {
        public string JobMetaInfo { get; set; }
        public string FilePath { get; set; }
        public List<int> DownloadedPartsNumbers { get; set; }
        public long PartSize { get; set; }
    }
}
