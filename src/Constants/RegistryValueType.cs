namespace BusinessLayer.Snapshots.Constants
{
    /// <summary>
    /// Windows' registry value type numbers, as the "type" attribute of a value holds them.
    /// </summary>
    public enum RegistryValueType
    {
        REG_SZ = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY = 3,
        REG_DWORD = 4,
        REG_MULTI_SZ = 7,
        REG_QWORD = 11
    }
}
