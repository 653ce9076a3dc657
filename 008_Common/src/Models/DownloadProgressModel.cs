/*
 * Pairs a numeric download progress with a state string.
 */
namespace Common.Models
{
    public class DownloadProgressModel
    {
        public double Progress { get; set; }
        public string DownloadProgressState { get; set; }
    }
}
