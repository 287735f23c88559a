// Stand-in for the ZetaLongPaths library (not served by any package registry): the native
// enumerations that the business layer passes to ZlpIOHelper, with the Win32 values.
using System;

namespace ZetaLongPaths.Native
{
    [Flags]
    public enum FileAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000
    }

    [Flags]
    public enum FileShare : uint
    {
        Read = 0x00000001
    }

    public enum CreationDisposition : uint
    {
        CreateAlways = 2,
        OpenExisting = 3
    }

    [Flags]
    public enum FileAttributes
    {
        Normal = 0x00000080
    }
}
