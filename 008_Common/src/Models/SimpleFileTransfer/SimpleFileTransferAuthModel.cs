/*
 * Simple file transfer login data: disk mark GUID and text, file path, login and password strings.
 */
namespace Common.Models.SimpleFileTransfer
{
    public class SimpleFileTransferAuthModel : AuthModelBase
    {
        public string DiskMarkGuid { get; set; }
        public string DiskMarkTxt { get; set; }
        public string FilePath { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
