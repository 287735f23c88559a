using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Common.Configurations;

namespace BusinessLayer.Snapshots.Constants
{
    public static class Exclusions
    {
        /// <summary>
        /// Folders, relative to each drive, that a snapshot never enumerates; from the settings.
        /// </summary>
        public static readonly List<string> RelativeExclList =
            SnapshotConfiguration.Settings.Element("RelativeExclusions").Elements("folder").Select(f => f.Value).ToList();
    }
}
