using System.Text.RegularExpressions;

namespace BusinessLayer.Snapshots.Constants
{
    public static class RegexTemplate
    {
        /// <summary>
        /// A version such as "2.10.3", with its first two numbers in the groups Major and Minor.
        /// </summary>
        public static readonly Regex RxVersion = new Regex(@"^\s*(?<Major>\d+)\.(?<Minor>\d+)");

        /// <summary>
        /// The file name of an uninstaller, such as "unins000.exe" or "Uninstall.exe".
        /// </summary>
        public static readonly Regex ExeName = new Regex(@"^(unins\d*|uninst\w*)\.exe$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Characters that XML 1.0 does not allow in text.
        /// </summary>
        public static readonly Regex XmlInvalidChars = new Regex(@"[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]");
    }
}
