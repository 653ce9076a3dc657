/*
 * Declares the ActiveScale download progress type, adding nothing to S3DownloadProgress.
 */
using CloudInteractionManager.S3Compatible.Base;

namespace CloudInteractionManager.ActiveScale
{
  public class ActiveScaleDownloadProgress :
    S3DownloadProgress
  {
  }
}
