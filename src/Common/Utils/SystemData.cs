using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace BusinessLayer.Common.Utils
{
    /// <summary>
    /// Facts about this machine, and the MSI directory template (MsiTemplate.xml in the
    /// application folder) that resolves [$Directory_id] references.
    /// </summary>
    public static class SystemData
    {
        /// <summary>
        /// Null when the template file was not installed with the library.
        /// </summary>
        public static XDocument MsiTemplate { get; } = LoadMsiTemplate();

        public static float OsVersion { get; } = OsVersionCalc(Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor, 0);

        public static string SystemType { get; } = Environment.Is64BitOperatingSystem ? "x64" : "x86";

        /// <summary>
        /// The uninstall key paths, lower-case, as a diff's registry key ids spell them.
        /// </summary>
        public static string[] ProgramPropertyPath { get; } =
        {
            @"hkey_local_machine\software\microsoft\windows\currentversion\uninstall",
            @"hkey_local_machine\software\wow6432node\microsoft\windows\currentversion\uninstall",
            @"hkey_current_user\software\microsoft\windows\currentversion\uninstall"
        };

        /// <summary>
        /// "6.1" gives 6.1; text that is not a version gives the default.
        /// </summary>
        public static float OsVersionCalc(string version, float defaultValue)
        {
            float result;
            return float.TryParse(version, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        private static XDocument LoadMsiTemplate()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MsiTemplate.xml");
            return File.Exists(path) ? XDocument.Load(path) : null;
        }
    }
}
