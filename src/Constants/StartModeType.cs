namespace BusinessLayer.Snapshots.Constants
{
    /// <summary>
    /// How a service starts; Unknown stands where the management object gives none.
    /// </summary>
    public enum StartModeType
    {
        Unknown
    }
}
