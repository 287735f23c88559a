namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Whether both snapshot archives of a compare were unpacked.
    /// </summary>
    public enum SnapshotUnpackResult
    {
        OK,
        Snapshot1Failed,
        Snapshot2Failed
    }
}
