using System.IO;

namespace Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The file name part of a path.
        /// </summary>
        public static string GetFileName(this string path) => Path.GetFileName(path);
    }
}
