using System;
using System.Text.RegularExpressions;

namespace BusinessLayer.Common.Utils
{
    public static class PathUtils
    {
        /// <summary>
        /// The path of a file under basePath as seen from there, for example "a\b\c.ico" from "a"
        /// gives "b\c.ico"; a path elsewhere comes back as it is.
        /// </summary>
        public static string GetRelativePath(string path, string basePath)
        {
            var root = basePath.TrimEnd('\\', '/');
            if (path.Length > root.Length + 1 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                (path[root.Length] == '\\' || path[root.Length] == '/'))
            {
                return path.Substring(root.Length + 1);
            }

            return path;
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
