// Stand-in for the ZetaLongPaths library (not served by any package registry): the file system
// calls the business layer makes, each handed on to System.IO.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    /// <summary>
    /// Casts the native enumerations to their System.IO counterparts by numeric value. Listings
    /// rebuild each entry's path from the folder as given plus the entry's name, joined by
    /// ZlpPathHelper.Combine. CreateFileHandle maps only CreateAlways to FileMode.Create and any
    /// other disposition to Open, and any access without GenericWrite to Read.
    /// </summary>
    public static class ZlpIOHelper
    {
        public static bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public static bool DirectoryExists(string folderPath)
        {
            return Directory.Exists(folderPath);
        }

        public static void CreateDirectory(string folderPath)
        {
            Directory.CreateDirectory(folderPath);
        }

        public static void DeleteDirectory(string folderPath, bool recursive)
        {
            Directory.Delete(folderPath, recursive);
        }

        public static void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        public static void MoveFile(string sourceFilePath, string destinationFilePath)
        {
            File.Move(sourceFilePath, destinationFilePath);
        }

        public static void CopyFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting)
        {
            File.Copy(sourceFilePath, destinationFilePath, overwriteExisting);
        }

        public static string ReadAllText(string filePath, Encoding encoding)
        {
            return File.ReadAllText(filePath, encoding);
        }

        public static void WriteAllText(string filePath, string text)
        {
            File.WriteAllText(filePath, text);
        }

        public static Native.FileAttributes GetFileAttributes(string filePath)
        {
            return (Native.FileAttributes)File.GetAttributes(filePath);
        }

        public static void SetFileAttributes(string filePath, Native.FileAttributes attributes)
        {
            File.SetAttributes(filePath, (FileAttributes)attributes);
        }

        /// <summary>
        /// "*.*" matches every file, with or without an extension.
        /// </summary>
        public static ZlpFileInfo[] GetFiles(string folderPath, string pattern)
        {
            return Directory.GetFiles(folderPath, pattern == "*.*" ? "*" : pattern)
                            .Select(f => new ZlpFileInfo(ZlpPathHelper.Combine(folderPath, Path.GetFileName(f)))).ToArray();
        }

        public static ZlpDirectoryInfo[] GetDirectories(string folderPath, string pattern)
        {
            return Directory.GetDirectories(folderPath, pattern)
                            .Select(d => new ZlpDirectoryInfo(ZlpPathHelper.Combine(folderPath, Path.GetFileName(d)))).ToArray();
        }

        /// <summary>
        /// The handle outlives the stream that opened it; the caller wraps it in a FileStream of
        /// its own, which closes it.
        /// </summary>
        public static SafeFileHandle CreateFileHandle(string filePath, Native.CreationDisposition creationDisposition,
            Native.FileAccess fileAccess, Native.FileShare fileShare)
        {
            var mode = creationDisposition == Native.CreationDisposition.CreateAlways ? FileMode.Create : FileMode.Open;
            var access = (fileAccess & Native.FileAccess.GenericWrite) != 0
                ? ((fileAccess & Native.FileAccess.GenericRead) != 0 ? FileAccess.ReadWrite : FileAccess.Write)
                : FileAccess.Read;
            var stream = new FileStream(filePath, mode, access, (FileShare)fileShare);
            GC.SuppressFinalize(stream);
            return stream.SafeFileHandle;
        }
    }
}
