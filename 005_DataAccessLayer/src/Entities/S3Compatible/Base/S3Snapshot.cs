/*
 * Common snapshot parent for Cloudian, Wasabi and S3-compatible snapshots; no fields.
 */
namespace DataAccessLayer.Entities.S3Compatible.Base
{
    public class S3Snapshot:Snapshot
    {
    }
}
