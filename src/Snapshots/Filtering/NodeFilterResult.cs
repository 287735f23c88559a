namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    /// <summary>
    /// A node filter's verdict on one element.
    /// </summary>
    public enum NodeFilterResult
    {
        /// <summary>A grouping element: filter its children on their own.</summary>
        ContinueNext,
        LeafMatch,
        LeafNotMatch,
        ContainerMatch,
        ContainerNotMatch,
        /// <summary>There are no rules of the kind asked for.</summary>
        FilterEmpty,
        ElementUnknown,
        /// <summary>A container that stays in, set by FilterManager itself.</summary>
        ContainerIncluded
    }
}
