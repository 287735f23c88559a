/*
 * Carries the settings for taking one snapshot: its path, numeric id, whether files are copied,
 * and a temporary path from FileSystemHelper set by the first constructor. The second constructor
 * chains to the first and adds a progress watcher, while BackgroundWorker is left for the caller.
 */
using System.ComponentModel;
using BusinessLayer.Utils;

namespace BusinessLayer.Snapshots
{
    public class CreateSnapShotInput
    {
        public string SnapShotPath { get; set; }
        public int SnapShotId { get; set; }
        public bool CopyFiles { get; set; }

        public BackgroundWorker BackgroundWorker { get; set; }
        public INotifySnapshotProcess Watcher { get; set; }
        public string TempSnapshotPath { get; set; }

        public CreateSnapShotInput(string snapShotPath, int snapShotId, bool copyFiles)
        {
            SnapShotPath = snapShotPath;
            SnapShotId = snapShotId;
            CopyFiles = copyFiles;
            TempSnapshotPath = FileSystemHelper.GetTempSnapshotPath();
        }

        public CreateSnapShotInput(string snapShotPath, int snapShotId, bool copyFiles, INotifySnapshotProcess watcher)
        : this(snapShotPath, snapShotId, copyFiles)
        {
            Watcher = watcher;
        }
    }
}
