/*
 * Snapshot subtype for simple file transfer, adding no fields.
 */
namespace DataAccessLayer.Entities.SimpleFileTransfer
{
    public class SimpleFileTransferSnapshot : Snapshot
    {
    }
}
