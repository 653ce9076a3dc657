/*
 * Holds a text label and a GUID string as a pair, both set by the constructor and still writable
 * afterwards.
 */
namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferDiskMark
    {
        public SimpleFileTransferDiskMark(string diskMarkText, string diskMarkGuid)
        {
            DiskMarkText = diskMarkText;
            DiskMarkGuid = diskMarkGuid;
        }

        public string DiskMarkText { get; set; }
        public string DiskMarkGuid { get; set; }
    }
}
