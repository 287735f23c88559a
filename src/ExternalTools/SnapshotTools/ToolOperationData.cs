namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// One run of an external tool on a snapshot folder (snapshot id 0 for a compare); the
    /// monitor needs only the file the run must leave.
    /// </summary>
    public class ToolOperationData
    {
        public ToolOperationData(string snapshotFolder, int snapshotId, string resultFile)
        {
            ResultFile = resultFile;
        }

        public string ResultFile { get; }
    }
}
