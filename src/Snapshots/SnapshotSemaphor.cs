namespace BusinessLayer.Snapshots.Snapshots
{
    /// <summary>
    /// Flags shared by the external tool's scans and the permission scan, so that the two never
    /// walk the file system or the registry at the same time. Lock the instance to change them.
    /// </summary>
    public class SnapshotSemaphor
    {
        public bool FileSystemScan { get; set; }

        public bool RegistryScan { get; set; }

        public bool FileSystemPermissionScan { get; set; }

        public bool RegistryPermissionScan { get; set; }
    }
}
