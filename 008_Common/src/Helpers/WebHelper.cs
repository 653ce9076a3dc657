/*
 * Percent-encodes a URL part through WebUtility.UrlEncode, so spaces become plus signs.
 */
using System.Net;

namespace Common.Helpers
{
    public static class WebHelper
    {
        public static string EncodeUrlPart(string url)
        {
            return WebUtility.UrlEncode(url);
        }
    }
}
