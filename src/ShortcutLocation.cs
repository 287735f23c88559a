namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Where a shortcut lies, for the shortcut exclusion options.
    /// </summary>
    public enum ShortcutLocation
    {
        Desktop,
        QuickLaunch,
        Uninstall
    }
}
