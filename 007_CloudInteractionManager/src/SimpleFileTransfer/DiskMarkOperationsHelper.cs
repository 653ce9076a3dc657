/*
 * Creates, reads and edits a disk mark, a JSON file with the fixed name DiskMarkIdentifier.json
 * that holds a text description and a GUID serial and is written into a directory to tag it.
 * Creation refuses to overwrite an existing mark. Creation and editing both leave the file
 * read-only, so editing has to clear that flag before it rewrites the file. Newtonsoft's
 * JsonSerializer does all reading and writing through FileHelper text readers and writers.
 */
using Common.Helpers;
using Newtonsoft.Json;
using System;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class DiskMarkOperationsHelper
    {
        /// <summary>
        /// Takes the full path of the mark file itself, unlike the methods below, which take the
        /// directory and append the fixed file name.
        /// </summary>
        public static SimpleFileTransferDiskMark ReadDiskMark(string fullPath)
        {
            using (var file = FileHelper.OpenText(fullPath))
            {
                var serializer = new JsonSerializer();
                return (SimpleFileTransferDiskMark)serializer.Deserialize(file, typeof(SimpleFileTransferDiskMark));
            }
        }

        /// <summary>
        /// Returns null on any exception, so a caller cannot tell a missing file from unreadable
        /// JSON.
        /// </summary>
        public static SimpleFileTransferDiskMark ReadDiskMarkSafe(string fullPath)
        {
            try { return ReadDiskMark(fullPath); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Uses a fresh GUID and a time-stamped description, and throws like CreateDiskMark when
        /// the directory already holds a mark.
        /// </summary>
        public static SimpleFileTransferDiskMark CreateDiskMarkForRecoveryDownload(string path)
        {
            var diskMarkGuid = GenerateDiskSerialNumber();
            var diskMarkText = GenerateDiskTextMark();
            return CreateDiskMark(path, diskMarkText, diskMarkGuid);
        }

        public static SimpleFileTransferDiskMark CreateDiskMark(string path, string diskMarkText, string diskMarkGuid)
        {
            var diskMark = new SimpleFileTransferDiskMark(diskMarkText, diskMarkGuid);
            var fullPath = FileHelper.Combine(path, SimpleFileTransferConstants.DiskMarkIdentifier);
            // An existing mark is never replaced here; changing its text goes through
            // ChangeDiskMarkText.
            if (FileHelper.FileExists(fullPath))
                throw new Exception($"Disk mark by path '{path}' already exist.");
            using (var file = FileHelper.CreateText(fullPath))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(file, diskMark);
            }

            FileHelper.MarkFileAsReadOnly(fullPath);
            return diskMark;
        }

        /// <summary>
        /// Only the text changes; the GUID read from the file is written back unchanged.
        /// </summary>
        public static SimpleFileTransferDiskMark ChangeDiskMarkText(string path, string diskMarkText)
        {
            SimpleFileTransferDiskMark diskMark = null;
            var fullPath = FileHelper.Combine(path, SimpleFileTransferConstants.DiskMarkIdentifier);
            
            if (!FileHelper.FileExists(fullPath))
                throw new Exception($"Disk mark by path '{path}' does not exist.");
            
            using (var file = FileHelper.OpenText(fullPath))
            {
                var serializer = new JsonSerializer();
                diskMark = (SimpleFileTransferDiskMark)serializer.Deserialize(file, typeof(SimpleFileTransferDiskMark));
            }
            diskMark.DiskMarkText = diskMarkText;

            // The read-only flag is cleared before the rewrite and set again afterwards, so the
            // mark stays read-only between edits.
            FileHelper.MarkFileAsNormal(fullPath);
            using (var file = FileHelper.CreateText(fullPath))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(file, diskMark);
            }

            FileHelper.MarkFileAsReadOnly(fullPath);

            return diskMark;
        }

        public static string GenerateDiskSerialNumber()
        {
            return Guid.NewGuid().ToString();
        }

        public static string GenerateDiskTextMark()
        {
            // ToFileTimeUtc counts 100-nanosecond ticks since 1601 UTC, so two calls within the
            // same tick produce the same text.
            return $"Auto generated description {DateTime.Now.ToFileTimeUtc()}";
        }

        public static bool ValidateDiskPath(string path)
        {
            // Only checks that the directory exists, not whether it already holds a mark or can be
            // written.
            return FileHelper.DirectoryExists(path);            
        }
    }
}
