namespace BusinessLayer.Snapshots.Constants
{
    /// <summary>
    /// The parts of a product version that are read from an uninstall key.
    /// </summary>
    public enum VersionType
    {
        VersionMajor,
        VersionMinor
    }
}
