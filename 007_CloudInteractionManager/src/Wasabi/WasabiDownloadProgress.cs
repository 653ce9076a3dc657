/*
 * Adds nothing to S3DownloadProgress; it gives Wasabi downloads their own type.
 */
using CloudInteractionManager.S3Compatible.Base;

namespace CloudInteractionManager.Wasabi
{
	public class WasabiDownloadProgress : S3DownloadProgress
	{
	}
}
