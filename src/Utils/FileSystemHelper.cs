using System;
using System.IO;

namespace BusinessLayer.Utils
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// A new folder path under the temp folder, different on every call; the folder is not
        /// created.
        /// </summary>
        public static string GetTempSnapshotPath()
        {
            return Path.Combine(Path.GetTempPath(), "snapshot_" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Moves every file and folder of one folder into another, which must exist.
        /// </summary>
        public static void MoveDirectory(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from))
            {
                File.Move(file, Path.Combine(to, Path.GetFileName(file)));
            }

            foreach (var folder in Directory.GetDirectories(from))
            {
                Directory.Move(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        public static void DeletingFile(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }
}
