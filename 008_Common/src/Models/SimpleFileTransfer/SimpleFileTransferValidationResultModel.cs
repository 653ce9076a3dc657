/*
 * A validation result that adds the disk mark GUID string.
 */
namespace Common.Models.SimpleFileTransfer
{
    public class SimpleFileTransferValidationResultModel : ValidationResultModelBase
    {
        public string DiskMarkGuid { get; set; }
    }
}
