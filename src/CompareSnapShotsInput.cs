/*
 * Bundles the paths, progress hooks and filter settings that a snapshot comparison reads. Both
 * constructors set the first snapshot folder and its temporary path from FileSystemHelper. The
 * longer one chains to the shorter, then adds the watcher, an optional second folder with its own
 * temporary path, and the system diff file location. The other properties are left for the caller
 * to set.
 */
using System.ComponentModel;
using BusinessLayer.Snapshots.Snapshots;
using BusinessLayer.Utils;

namespace BusinessLayer.Snapshots
{
    public class CompareSnapShotsInput
    {
        public string DiffFilePath { get; set; }
        public string CmePath { get; set; }
        public string SnapShotFolder { get; set; }
        public string SnapShotFolder2 { get; set; }

        public string TempSnapshotFolder { get; set; }
        public string TempSnapshotFolder2 { get; set; }
        public string SysDiffFileLocation { get; set; }

        public BackgroundWorker BackgroundWorker { get; set; }
        public INotifySnapshotProcess Watcher { get; set; }
        public ExclusionList ExclusionList { get; set; }

        public ShortcutExclusionOptions ShortcutExclusionOptions { get; set; }
        public AppSettingsOptions AppSettingsOptions { get; set; }

        public CompareSnapShotsInput(string snapshotFolder)
        {
            SnapShotFolder = snapshotFolder;
            TempSnapshotFolder = FileSystemHelper.GetTempSnapshotPath();
        }

        public CompareSnapShotsInput(string snapshotFolder, INotifySnapshotProcess watcher, string snapshotFolder2 = null, string sysDiffFileLocation = null)
        : this(snapshotFolder)
        {
            Watcher = watcher;

            SnapShotFolder2 = snapshotFolder2;
            // This is assigned even when snapshotFolder2 is null, so this constructor sets both
            // temporary paths.
            TempSnapshotFolder2 = FileSystemHelper.GetTempSnapshotPath();
            SysDiffFileLocation = sysDiffFileLocation;
        }
    }
}
