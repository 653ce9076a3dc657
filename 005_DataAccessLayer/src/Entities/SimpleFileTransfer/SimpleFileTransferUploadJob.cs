namespace DataAccessLayer.Entities.SimpleFileTransfer
{
    /// <summary>
    /// Represents Simple File Transfer upload job for particular snapshot
    /// </summary>
    public class SimpleFileTransferUploadJob : UploadJob
    {
    }
}
