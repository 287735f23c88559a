using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BusinessLayer.Common.Utils
{
    public static class PathUtils
    {
        /// <summary>
        /// The path of a file or folder as seen from basePath, for example "a\b\c.ico" from "a"
        /// gives "b\c.ico".
        /// </summary>
        public static string GetRelativePath(string path, string basePath)
        {
            var baseUri = new Uri(basePath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
            var relative = baseUri.MakeRelativeUri(new Uri(path)).ToString();
            return Uri.UnescapeDataString(relative).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Escapes a path so that a regular expression matches it literally.
        /// </summary>
        public static string ReplaceRegexSpecialSymbols(string path)
        {
            return Regex.Escape(path);
        }
    }
}
