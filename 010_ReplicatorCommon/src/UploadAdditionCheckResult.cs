namespace ReplicatorCommon
{
    /// <summary>
    /// Class that represents result of additional processing of the files before uploading
    /// </summary>
    public class UploadAdditionCheckResult
    {
        /// <summary>
        /// Code of addition processing. 0 stands for "ok", all other codes stand for "failed"
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Addition information about additional processing results
        /// </summary>
        public string Information { get; set; }
    }
}
