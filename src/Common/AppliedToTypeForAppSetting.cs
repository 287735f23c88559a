namespace BusinessLayer.Common
{
    /// <summary>
    /// The kinds of item an application setting pattern applies to.
    /// </summary>
    public enum AppliedToTypeForAppSetting
    {
        Registry,
        File
    }
}
