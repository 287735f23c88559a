using System;
using System.Xml.Linq;
using BusinessLayer.Snapshots.Snapshots;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// A tool that captures some sections of a snapshot in place of the library, compares its
    /// captures and merges its diff into the library's.
    /// </summary>
    public interface ISnapshotTool
    {
        Boolean IsRegistrySnaphotExternal { get; }
        Boolean IsLoaclFilesSnapshotExternal { get; }
        Boolean IsNetworkFilesSnapshotExternal { get; }
        Boolean IsPrintersSnapshotExternal { get; }
        Boolean IsEnvVarsSnapshotExternal { get; }
        Boolean IsServicesSnapshotExternal { get; }
        Boolean IsNetworkAdaptersSnapshotExternal { get; }
        Boolean IsPermissionSnapshotExternal { get; }

        /// <summary>
        /// Watches the compare that Compare started; null when the tool compares in place.
        /// </summary>
        ToolMonitor Monitor { get; }

        void Configure(XElement toolConfigNode);

        Boolean CreateMultiSnapshot(string snapshotDirPath, int snapshotId, Boolean copyFiles, SnapshotSemaphor semaphor);

        Boolean IsSnapshotCreated(string snapshotDirPath, int snapshotId);

        Boolean Compare(string snapshotFolder, string snapshotFolder2 = null);

        void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath);

        void CleanUp(string snapshotDirPath, int snapshotId);
    }
}
