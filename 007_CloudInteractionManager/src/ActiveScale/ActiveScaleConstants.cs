/*
 * Holds ActiveScale multipart limits: 5 MiB minimum part (5,242,880 bytes), 1000 parts.
 */
namespace CloudInteractionManager.ActiveScale
{
  public class ActiveScaleConstants
  {
    public const long MinimalPartSizeForMultipartUpload = 5 * 1024 * 1024;
    public const int MaxPartsCount = 1000;
  }
}
