namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    /// <summary>
    /// Whether an exclusion-list rule drops what it matches or brings it back.
    /// </summary>
    public enum ExlusionListItemType
    {
        Exclusion,
        Inclusion
    }
}
