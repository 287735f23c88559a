// Stand-in for ssCompare.exe, the external snapshot tool's compare (a program that can't be had
// here). It reads two snapshot files of ssMake.exe and writes their differences as XML in the
// snapshot format: files under localdrives and registry values under registry, si 1 when only in
// the first, 2 when only in the second and 3 when changed; unchanged items are left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SsCompare
{
    /// <summary>
    /// Main treats every argument not starting with a dash as a file, after taking out the one that
    /// follows -l, so -getallreg and -filepath are accepted without effect. Any exception, such as
    /// a count other than three files or a line of an unknown kind, is logged and gives exit code
    /// 1; success gives 0. Read keys each item by path and name without regard to case, expands
    /// HKLM, HKCU and HKU and names a value without a name @. Main builds each leaf from the second
    /// item when there is one and nests it through Container, which reuses dir or key elements by
    /// their exact path text.
    /// </summary>
    internal static class Program
    {
        private static readonly Dictionary<string, string> RootNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKLM", "HKEY_LOCAL_MACHINE" },
            { "HKCU", "HKEY_CURRENT_USER" },
            { "HKU", "HKEY_USERS" }
        };

        /// <summary>
        /// ssCompare "snap1" "snap2" "diff" [-getallreg] [-filepath] [-l "log"].
        /// </summary>
        private static int Main(string[] args)
        {
            var files = args.Where(a => !a.StartsWith("-")).ToList();
            var logIndex = Array.IndexOf(args, "-l");
            var log = logIndex >= 0 && logIndex + 1 < args.Length ? args[logIndex + 1] : null;
            files.Remove(log);
            try
            {
                if (files.Count != 3)
                {
                    throw new ArgumentException("expected two snapshot files and a diff file");
                }

                var first = Read(files[0]);
                var second = Read(files[1]);
                var localDrives = new XElement("localdrives");
                var registry = new XElement("registry");
                foreach (var item in first.Keys.Union(second.Keys))
                {
                    Item before, after;
                    first.TryGetValue(item, out before);
                    second.TryGetValue(item, out after);
                    if (before != null && after != null && before.Data == after.Data && before.Attributes.SequenceEqual(after.Attributes))
                    {
                        continue;
                    }

                    var changed = after ?? before;
                    var leaf = new XElement(changed.IsFile ? "file" : "value",
                        new XAttribute("name", changed.Name), new XAttribute("id", changed.Name.ToLowerInvariant()),
                        new XAttribute("si", before == null ? 2 : after == null ? 1 : 3));
                    leaf.Add(changed.Attributes.Select(a => new XAttribute(a.Key, a.Value)));
                    if (!changed.IsFile)
                    {
                        leaf.Value = changed.Data;
                    }

                    Container(changed.IsFile ? localDrives : registry, changed.IsFile ? "dir" : "key", changed.Path).Add(leaf);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(files[2])));
                new XDocument(new XElement("ssCompare", localDrives, registry)).Save(files[2]);
                Log(log, "ssCompare: wrote " + files[2]);
                return 0;
            }
            catch (Exception ex)
            {
                Log(log, "ssCompare: " + ex.Message);
                return 1;
            }
        }

        private static void Log(string log, string line)
        {
            if (log != null)
            {
                File.AppendAllText(log, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }

        /// <summary>
        /// The container of a path, made of one element per part under the section, the first
        /// part being the drive folder or the registry root.
        /// </summary>
        private static XElement Container(XElement section, string name, IEnumerable<string> path)
        {
            var container = section;
            foreach (var part in path)
            {
                var child = container.Elements(name).FirstOrDefault(e => (string)e.Attribute("path") == part);
                if (child == null)
                {
                    child = new XElement(name, new XAttribute("path", part), new XAttribute("id", part.ToLowerInvariant()));
                    container.Add(child);
                }

                container = child;
            }

            return container;
        }

        /// <summary>
        /// The files and values of a snapshot file by their full path; a line of another kind
        /// makes the file unreadable.
        /// </summary>
        private static Dictionary<string, Item> Read(string snapFile)
        {
            var items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(snapFile, Encoding.Unicode).Where(l => l.Length > 0))
            {
                var fields = line.Split('\t');
                Item item;
                if (fields[0] == "F" && fields.Length == 5)
                {
                    var parts = new[] { fields[1] }.Concat(fields[2].Split('/', '\\')).ToList();
                    item = new Item { IsFile = true, Name = parts.Last(), Path = parts.Take(parts.Count - 1).ToList() };
                    item.Attributes.Add("size", fields[3]);
                    item.Attributes.Add("md", fields[4]);
                }
                else if (fields[0] == "V" && fields.Length == 6)
                {
                    var root = RootNames.ContainsKey(fields[1]) ? RootNames[fields[1]] : fields[1];
                    item = new Item { Name = fields[3].Length == 0 ? "@" : fields[3], Data = Unescape(fields[5]) };
                    item.Path = new[] { root }.Concat(fields[2].Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
                    item.Attributes.Add("type", fields[4]);
                }
                else if (fields[0] == "K" || fields[0] == "#ssMake")
                {
                    continue;
                }
                else
                {
                    throw new InvalidDataException("not a snapshot file: " + snapFile);
                }

                items[string.Join("\\", item.Path) + "\\" + item.Name] = item;
            }

            return items;
        }

        private static string Unescape(string data)
        {
            return Regex.Replace(data, @"\\(.)", m => m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        }

        private class Item
        {
            public bool IsFile { get; set; }
            public string Name { get; set; }
            public List<string> Path { get; set; }
            public string Data { get; set; }
            public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
        }
    }
}
