namespace BusinessLayer.Common
{
    /// <summary>
    /// Whether a pattern keeps or drops what it matches.
    /// </summary>
    public enum ActionType
    {
        Include,
        Exclude
    }
}
