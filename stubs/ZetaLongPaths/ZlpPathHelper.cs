// Stand-in for the ZetaLongPaths library (not served by any package registry): the path calls
// the business layer makes, each handed on to System.IO.Path. Paths are joined with a backslash,
// as on Windows; Mono takes them with MONO_IOMAP=all.
using System.IO;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static string Combine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || Path.IsPathRooted(path2))
            {
                return path2;
            }

            return path1.TrimEnd('\\', '/') + "\\" + path2;
        }

        public static string ChangeExtension(string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        public static string GetDirectoryPathNameFromFilePath(string filePath)
        {
            return Path.GetDirectoryName(filePath);
        }

        public static string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public static string GetFileNameFromFilePath(string filePath)
        {
            return Path.GetFileName(filePath);
        }

        public static string GetFileNameWithoutExtension(string filePath)
        {
            return Path.GetFileNameWithoutExtension(filePath);
        }

        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
