namespace Common.Models
{
    public class UploadModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public double Progress { get; set; }
        public string Url { get; set; }
        public int SnapshotId { get; set; }
        public string SnapshotUrl { get; set; }
    }
}
