// Stand-in for ssMake.exe, the external snapshot tool (a program that can't be had here). It
// writes, in UTF-16, a header line listing the resources (-header) or, for each resource, one line
// per file of a folder (size and modification time) or per key and value of a registry root
// (HKLM, HKCU, HKU), leaving out the -excl entries (-noheader).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace SsMake
{
    /// <summary>
    /// Main reads the arguments in one pass: -snap, -l, -excl, -sc, -c and -cpfx each take the next
    /// argument, and any other word is a resource. With no snap file, no resource, or a resource
    /// starting with a dash, it logs and returns 1. HKLM, HKCU and HKU are walked by WriteKey and
    /// every other resource as a folder by WriteFolder. Both recurse depth first and stop at an
    /// exclusion, compared after Normalize lower-cases it, turns backslashes into slashes and trims
    /// trailing slashes. Value data becomes one line: bytes as hyphenated hex, string lists joined
    /// with [~], and backslash, tab and line breaks escaped.
    /// </summary>
    internal static class Program
    {
        private static readonly Dictionary<string, RegistryKey> Roots = new Dictionary<string, RegistryKey>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKLM", Registry.LocalMachine },
            { "HKCU", Registry.CurrentUser },
            { "HKU", Registry.Users }
        };

        /// <summary>
        /// ssMake -snap "file" [-header|-noheader] [-excl entry]... [-l "log"] resource...; the
        /// options -longreg, -sc, -c and -cpfx are taken and not used.
        /// </summary>
        private static int Main(string[] args)
        {
            string snap = null, log = null;
            bool header = false;
            var resources = new List<string>();
            var exclusions = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-snap": snap = Next(args, ref i); break;
                    case "-l": log = Next(args, ref i); break;
                    case "-excl": exclusions.Add(Normalize(Next(args, ref i))); break;
                    case "-sc":
                    case "-c":
                    case "-cpfx": Next(args, ref i); break;
                    case "-header": header = true; break;
                    case "-noheader": header = false; break;
                    case "-longreg": break;
                    default: resources.Add(args[i]); break;
                }
            }

            if (snap == null || resources.Any(r => r.StartsWith("-")) || resources.Count == 0)
            {
                Log(log, "ssMake: bad arguments: " + string.Join(" ", args));
                return 1;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(snap)));
            using (var writer = new StreamWriter(snap, false, Encoding.Unicode))
            {
                if (header)
                {
                    writer.WriteLine("#ssMake\t" + string.Join("\t", resources));
                }
                else
                {
                    foreach (var resource in resources)
                    {
                        RegistryKey root;
                        if (Roots.TryGetValue(resource, out root))
                        {
                            WriteKey(writer, resource, root, string.Empty, exclusions);
                        }
                        else
                        {
                            WriteFolder(writer, resource, resource, exclusions);
                        }
                    }
                }
            }

            Log(log, "ssMake: wrote " + snap);
            return 0;
        }

        private static string Next(string[] args, ref int i)
        {
            return ++i < args.Length ? args[i] : null;
        }

        private static string Normalize(string path)
        {
            return path?.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
        }

        private static void Log(string log, string line)
        {
            if (log != null)
            {
                File.AppendAllText(log, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }

        /// <summary>
        /// F, the resource, the path under it, the size and the modification time, tab-separated.
        /// </summary>
        private static void WriteFolder(StreamWriter writer, string resource, string folder, List<string> exclusions)
        {
            if (exclusions.Contains(Normalize(folder)))
            {
                return;
            }

            foreach (var file in new DirectoryInfo(folder).GetFiles())
            {
                writer.WriteLine(string.Join("\t", "F", resource, file.FullName.Substring(Path.GetFullPath(resource).TrimEnd('/').Length + 1),
                                             file.Length, file.LastWriteTime.ToString("ssmmHHddMMyyyy")));
            }

            foreach (var subFolder in Directory.GetDirectories(folder))
            {
                WriteFolder(writer, resource, subFolder, exclusions);
            }
        }

        /// <summary>
        /// K with the resource and the key path, then V with the value name, type number and data.
        /// </summary>
        private static void WriteKey(StreamWriter writer, string resource, RegistryKey key, string path, List<string> exclusions)
        {
            if (exclusions.Contains(Normalize(resource + "\\" + path)))
            {
                return;
            }

            writer.WriteLine(string.Join("\t", "K", resource, path));
            foreach (var name in key.GetValueNames())
            {
                var kind = key.GetValueKind(name);
                var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                var data = value is byte[] bytes ? BitConverter.ToString(bytes)
                         : value is string[] strings ? string.Join("[~]", strings)
                         : Convert.ToString(value);
                writer.WriteLine(string.Join("\t", "V", resource, path, name, TypeNumber(kind), Escape(data)));
            }

            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(subKeyName))
                {
                    if (subKey != null)
                    {
                        WriteKey(writer, resource, subKey, path.Length == 0 ? subKeyName : path + "\\" + subKeyName, exclusions);
                    }
                }
            }
        }

        private static int TypeNumber(RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.String: return 1;
                case RegistryValueKind.ExpandString: return 2;
                case RegistryValueKind.Binary: return 3;
                case RegistryValueKind.DWord: return 4;
                case RegistryValueKind.MultiString: return 7;
                case RegistryValueKind.QWord: return 11;
                default: return 0;
            }
        }

        private static string Escape(string data)
        {
            return (data ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
