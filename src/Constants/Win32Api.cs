using System.Runtime.InteropServices;

namespace BusinessLayer.Snapshots.Constants
{
    /// <summary>
    /// The advapi32 registry calls for values that the managed registry cannot read.
    /// </summary>
    internal static class Win32Api
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyEx(nuint hKey, string subKey, uint options, int samDesired, out nuint phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueEx(nuint hKey, string valueName, int reserved, out uint type, byte[] data, ref uint dataSize);

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(nuint hKey);
    }
}
