/*
 * Base browsing parameters reused unchanged for simple file transfer.
 */
namespace Common.Models.SimpleFileTransfer
{
    public class SimpleFileTransferBrowsingParametersModel : BrowsingParametersModel
    {
    }
}
