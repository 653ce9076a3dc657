/*
 * Two shared constants: minimal multipart part size and maximal part count.
 */
namespace CloudInteractionManager.Wasabi
{
	public class WasabiConstants
	{
		public const long MinimalPartSizeForMultipartUpload = 5242880; //5Mb

		public const int MaxPartsCount = 1000;
	}
}
