/*
 * Carries a numeric Code, zero unless set, and an Information string.
 */
namespace ReplicatorCommon
{
    public class DownloadAdditionCheckResult
    {
        public int Code { get; set; } = 0;
        public string Information { get; set; }
    }
}
