/*
 * Azure upload job deriving directly from the general UploadJob, with no extra members.
 */
namespace DataAccessLayer.Entities.Azure
{
    public class AzureUploadJob : UploadJob
    {
    }
}
