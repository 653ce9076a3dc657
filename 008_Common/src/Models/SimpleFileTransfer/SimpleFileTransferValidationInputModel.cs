/*
 * Simple file transfer validation input: login, password, file path, and a disk mark GUID and
 * text.
 */
namespace Common.Models.SimpleFileTransfer
{
    public class SimpleFileTransferValidationInputModel : ValidationInputModelBase
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string FilePath { get; set; }
        public string DiskMarkGuid { get; set; }
        public string DiskMarkTxt { get; set; }
    }
}
