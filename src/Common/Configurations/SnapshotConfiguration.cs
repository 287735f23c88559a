using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BusinessLayer.Common.Configurations
{
    /// <summary>
    /// The snapshot settings, read once from SnapshotConfiguration.xml in the application folder, and the
    /// state of the sections of the snapshot being taken.
    /// </summary>
    public static class SnapshotConfiguration
    {
        public enum ScanState
        {
            NotStarted,
            InProgress,
            ExecutionStarted,
            ScanFinished,
            Completed
        }

        public class ScannedItem
        {
            public string Name { get; set; }
            public bool IsSelected { get; set; }
            public ScanState State { get; set; }
            public string SnapshotPath { get; set; }
        }

        public class WmiSelect
        {
            public string Name { get; set; }

            /// <summary>
            /// A format string whose {0} takes the query parameter.
            /// </summary>
            public string Select { get; set; }
        }

        public static class ProgressState
        {
            /// <summary>
            /// True when every selected drive, registry root and section has been scanned.
            /// </summary>
            public static bool IsScanFinished
            {
                get
                {
                    return AllSections().Where(item => item.IsSelected)
                                        .All(item => item.State == ScanState.ScanFinished || item.State == ScanState.Completed);
                }
            }

            public static void Reset()
            {
                foreach (var item in AllSections())
                {
                    item.State = ScanState.NotStarted;
                }
            }

            private static IEnumerable<ScannedItem> AllSections()
            {
                return LocalDrives.Concat(RegistryRoots).Concat(new[] { PermissionsSnapshot, DevicesSnapshot, ServicesSnapshot }).ToList();
            }
        }

        internal static readonly XElement Settings =
            XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SnapshotConfiguration.xml")).Root;

        private static readonly XElement Folders = Settings.Element("Folders");
        private static readonly XElement Sections = Settings.Element("Sections");

        public static bool AbortSnapshoting { get; set; }

        /// <summary>
        /// The root of the capture folders, under the temp folder.
        /// </summary>
        public static string SnapShotFolderSysTracer { get; set; } = Path.Combine(Path.GetTempPath(), (string)Folders.Attribute("SnapShotFolderSysTracer"));

        public static string SetupCaptureFolderName { get; set; }

        public static string SnapShotFolder { get; set; }

        public static string PerUserStorage { get; } = Path.Combine(Path.GetTempPath(), (string)Folders.Attribute("PerUserStorage"));

        /// <summary>
        /// Longer registry strings are kept as a checksum only.
        /// </summary>
        public static int MaxRegStringVal { get; } = (int)Folders.Attribute("MaxRegStringVal");

        public static List<WmiSelect> WmiSelects { get; } = Settings.Element("WmiSelects").Elements("WmiSelect")
            .Select(e => new WmiSelect { Name = (string)e.Attribute("Name"), Select = (string)e.Attribute("Select") }).ToList();

        /// <summary>
        /// The drives and registry roots that the external snapshot tool scans; the caller adds
        /// and selects them.
        /// </summary>
        public static List<ScannedItem> LocalDrives { get; } = new List<ScannedItem>();

        public static List<ScannedItem> RegistryRoots { get; } = new List<ScannedItem>();

        public static ScannedItem PermissionsSnapshot { get; } = new ScannedItem { Name = "Permissions", IsSelected = (bool)Sections.Attribute("Permissions") };

        public static ScannedItem DevicesSnapshot { get; } = new ScannedItem { Name = "Devices", IsSelected = (bool)Sections.Attribute("Devices") };

        public static ScannedItem ServicesSnapshot { get; } = new ScannedItem { Name = "Services", IsSelected = (bool)Sections.Attribute("Services") };

        public static ScannedItem ZippingProcess { get; } = new ScannedItem { Name = "Zipping" };

        public static ScannedItem DeletingTrashProcess { get; } = new ScannedItem { Name = "DeletingTrash" };

        /// <summary>
        /// True when a pattern of the type ("ini" or "appended") matches the file name or its
        /// extension, ignoring case.
        /// </summary>
        public static bool CheckFileRegExp(string type, string name, string extension)
        {
            return Settings.Element("FilePatterns").Elements("Pattern")
                           .Where(p => (string)p.Attribute("type") == type)
                           .Any(p => Regex.IsMatch(name, p.Value, RegexOptions.IgnoreCase) ||
                                     Regex.IsMatch(extension, p.Value, RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// The settings element of the part, or null when the file has none.
        /// </summary>
        public static XElement GetConfigurationNode(IConfigurationNode node)
        {
            return Settings.Element(node.NodeName);
        }
    }
}
