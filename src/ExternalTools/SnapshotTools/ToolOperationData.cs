namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// One run of an external tool: the snapshot folder, the snapshot id (0 for a compare) and
    /// the file the run must leave.
    /// </summary>
    public class ToolOperationData
    {
        public ToolOperationData(string snapshotFolder, int snapshotId, string resultFile)
        {
            SnapshotFolder = snapshotFolder;
            SnapshotId = snapshotId;
            ResultFile = resultFile;
        }

        public string SnapshotFolder { get; }

        public int SnapshotId { get; }

        public string ResultFile { get; }
    }
}
