namespace Common.Models
{
    /// <summary>
    /// Which part of a bucket or container is listed.
    /// </summary>
    public class BrowsingParametersModel
    {
        public int MaxNumberOfKeysInResponse { get; set; }
        public string StartFromKey { get; set; }
        public string Prefix { get; set; }
    }
}
