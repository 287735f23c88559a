// Stand-in for the ZetaLongPaths library (not served by any package registry): file and folder
// information, each member handed on to System.IO; FullName is the path as it was given.
using System;
using System.IO;

namespace ZetaLongPaths
{
    /// <summary>
    /// Wraps a FileInfo or DirectoryInfo of the given path; directory listings go through
    /// ZlpIOHelper, and Parent comes from FullName's text with trailing slashes trimmed.
    /// </summary>
    public class ZlpFileInfo
    {
        private readonly FileInfo info;

        public ZlpFileInfo(string path)
        {
            FullName = path;
            info = new FileInfo(path);
        }

        public string FullName { get; }

        public string Name => info.Name;

        public string Extension => info.Extension;

        public long Length => info.Length;

        public DateTime LastWriteTime => info.LastWriteTime;

        public Native.FileAttributes Attributes
        {
            get { return (Native.FileAttributes)info.Attributes; }
            set { info.Attributes = (FileAttributes)value; }
        }

        public void Delete()
        {
            info.Delete();
        }
    }

    public class ZlpDirectoryInfo
    {
        private readonly DirectoryInfo info;

        public ZlpDirectoryInfo(string path)
        {
            FullName = path;
            info = new DirectoryInfo(path);
        }

        public string FullName { get; }

        public ZlpDirectoryInfo Parent => new ZlpDirectoryInfo(Path.GetDirectoryName(FullName.TrimEnd('\\', '/')));

        public Native.FileAttributes Attributes => (Native.FileAttributes)info.Attributes;

        public ZlpFileInfo[] GetFiles()
        {
            return ZlpIOHelper.GetFiles(FullName, "*.*");
        }

        public ZlpDirectoryInfo[] GetDirectories()
        {
            return ZlpIOHelper.GetDirectories(FullName, "*");
        }

        public void Delete(bool recursive)
        {
            info.Delete(recursive);
        }
    }
}
