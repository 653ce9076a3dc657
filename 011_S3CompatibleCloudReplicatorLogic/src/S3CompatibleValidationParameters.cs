/*
 * Gives the generic S3 validation parameters a distinct S3-compatible type; it adds no members.
 */
using S3GenericCloudReplicatorLogic;

namespace S3CompatibleCloudReplicatorLogic
{
  public class S3CompatibleValidationParameters : S3ValidationParams
  {
  }
}
