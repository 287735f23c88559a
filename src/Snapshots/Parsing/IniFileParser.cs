using System;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Parsing
{
    public static class IniFileParser
    {
        public static bool CompareIniFiles(string oldPath, string newPath, XElement element, string nodeName)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
