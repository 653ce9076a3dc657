/*
 * The base validation result reused unchanged for S3-compatible storage.
 */
namespace Common.Models.S3Compatible
{
    public class S3CompatibleValidationResultModel : ValidationResultModelBase
    {
    }
}
