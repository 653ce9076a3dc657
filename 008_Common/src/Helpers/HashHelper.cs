/*
 * Computes MD5 and SHA-1 digests of streams, byte arrays or files and returns them as text. MD5
 * results are Base64 and SHA-1 results are lowercase hex, so the two formats cannot be compared
 * directly.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common.Helpers
{
    public static class HashHelper
    {
        public static string CalculateMd5(Stream stream)
        {
            using (var md5 = MD5.Create())
            {
                // The stream is read from its current position to the end and is left open for the
                // caller.
                var hash = md5.ComputeHash(stream);
                // A 16-byte MD5 digest always encodes to 24 Base64 characters, including two
                // padding characters.
                return Convert.ToBase64String(hash);
            }
        }

        public static string CalculateMd5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(data);
                return Convert.ToBase64String(hash);
            }
        }

        public static string CalculateMd5(string filename)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filename))
            {
                var hash = md5.ComputeHash(stream);
                return Convert.ToBase64String(hash);
            }
        }

        public static string CalculateSHA1(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            using (SHA1 sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(stream);
                foreach (byte b in hash)
                {
                    // Each byte becomes two lowercase hex digits, so the 20-byte digest yields 40
                    // characters.
                    sb.Append(b.ToString("x2"));
                }

            }

            return sb.ToString();
        }

        public static string CalculateSHA1(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            using (SHA1 sha1 = SHA1.Create())
            {
                // The whole array is hashed, and a null array fails on reading data.Length.
                var hash = sha1.ComputeHash(data, 0, data.Length);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }

            }

            return sb.ToString();
        }
    }
}
