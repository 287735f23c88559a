namespace BusinessLayer.Common.Configurations
{
    /// <summary>
    /// A part whose settings are the element of the settings file named NodeName.
    /// </summary>
    public interface IConfigurationNode
    {
        string NodeName { get; }
    }
}
