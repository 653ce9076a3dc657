using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Common.Helpers
{
    /// <summary>
    /// File system operations shared by the replicators.
    /// </summary>
    public static class FileHelper
    {
        public static string Combine(params string[] paths) => Path.Combine(paths);

        public static bool FileExists(string path) => File.Exists(path);

        public static bool DirectoryExists(string path) => Directory.Exists(path);

        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static void CopyFile(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);

        public static void DeleteFile(string path) => File.Delete(path);

        public static string GetFileName(string path) => Path.GetFileName(path);

        public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);

        public static string GetDirectoryParentPath(string path) => Directory.GetParent(path)?.FullName;

        public static string GetCurrentDirectory() => Directory.GetCurrentDirectory();

        public static string GetApplicationDir() => AppContext.BaseDirectory;

        public static long GetFileSize(string path) => new FileInfo(path).Length;

        public static DateTime GetLastWriteTimeUTC(string path) => File.GetLastWriteTimeUtc(path);

        public static string[] ReadAllLines(string path) => File.ReadAllLines(path);

        public static void WriteAllLines(string[] lines, string path) => File.WriteAllLines(path, lines);

        public static StreamWriter CreateText(string path) => File.CreateText(path);

        public static StreamReader OpenText(string path) => File.OpenText(path);

        public static FileStream OpenRead(string path) => File.OpenRead(path);

        public static FileStream OpenReadAccess(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        public static FileStream OpenReadWriteAccess(string path) => new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

        public static void MarkFileAsReadOnly(string path) => File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);

        public static void MarkFileAsNormal(string path) => File.SetAttributes(path, FileAttributes.Normal);

        /// <summary>
        /// Creates the file, or cuts an existing one, at the given size.
        /// </summary>
        public static void CreateEmptyFile(string path, long size)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                stream.SetLength(size);
            }
        }

        /// <summary>
        /// Creates a file of the given size in the temporary folder and returns its path.
        /// </summary>
        public static string CreateEmptyFile(long size)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            CreateEmptyFile(path, size);
            return path;
        }

        /// <summary>
        /// Number of parts of partSize bytes that hold the file; the last one may be shorter.
        /// </summary>
        public static int CalculateChunksForFile(long fileSize, long partSize)
        {
            return partSize <= 0 ? 1 : (int)((fileSize + partSize - 1) / partSize);
        }

        /// <summary>
        /// Part numbers start at 1: position 25 with a part size of 10 gives part 3.
        /// </summary>
        public static int GetPartNumber(long position, long partSize)
        {
            return (int)(position / partSize) + 1;
        }

        /// <summary>
        /// Inclusive byte range: bytes 0 to 9 give a size of 10.
        /// </summary>
        public static long GetRangeSize(long rangeStart, long rangeEnd)
        {
            return rangeEnd - rangeStart + 1;
        }

        /// <summary>
        /// Adds to found the files of the folder whose names match the pattern; a pattern without
        /// wildcards is taken as a name prefix, and an empty one matches every file.
        /// </summary>
        public static void DirSearchByPattern(string directory, bool recursive, string pattern, ref List<string> found)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                pattern = "*";
            }
            else if (pattern.IndexOfAny(new[] { '*', '?' }) < 0)
            {
                pattern += "*";
            }

            found.AddRange(Directory.GetFiles(directory, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
        }

        /// <summary>
        /// Throws when the path is empty or holds characters a path cannot have.
        /// </summary>
        public static void ValidateDirectory(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || filePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ArgumentException($"Invalid path: '{filePath}'");
            }
        }

        /// <summary>
        /// Deletes the file if it exists; returns false with the error message when it can't.
        /// </summary>
        public static bool SafeDelete(string path, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }

                return true;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return false;
            }
        }

        public static bool SafeDeleteWithRetryCount(string path, int retryCount, int delayBetweenRetriesSec, out string errorMessage)
        {
            for (int i = 0; ; i++)
            {
                if (SafeDelete(path, out errorMessage) || i >= retryCount)
                {
                    return errorMessage == null;
                }

                Thread.Sleep(TimeSpan.FromSeconds(delayBetweenRetriesSec));
            }
        }
    }
}
