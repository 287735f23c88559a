using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BusinessLayer.Snapshots.Snapshots.Attributes;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.Snapshots.Parsing
{
    /// <summary>
    /// Compares two versions of an ini file, section by section and key by key.
    /// </summary>
    public static class IniFileParser
    {
        /// <summary>
        /// Adds under element one nodeName element with the sections and keys that were inserted,
        /// updated (keeping the old value in value1) or deleted, and returns true. An empty or
        /// missing oldPath counts as an empty file. When the new file is not an ini file nothing is
        /// added and false is returned.
        /// </summary>
        public static bool CompareIniFiles(string oldPath, string newPath, XElement element, string nodeName)
        {
            var newIni = Read(newPath);
            if (newIni == null || newIni.Count == 0)
            {
                return false;
            }

            var oldIni = Read(oldPath) ?? new List<IniSection>();
            var changes = new XElement(nodeName);
            foreach (var section in newIni)
            {
                var oldSection = oldIni.FirstOrDefault(s => string.Equals(s.Name, section.Name, StringComparison.OrdinalIgnoreCase));
                var sectionEl = new XElement("section", new XAttribute("name", section.Name));
                if (oldSection == null)
                {
                    sectionEl.Add(new InsAttribute());
                    sectionEl.Add(section.Keys.Select(k => Key(k, new InsAttribute())));
                    changes.Add(sectionEl);
                    continue;
                }

                foreach (var key in section.Keys)
                {
                    var oldKey = oldSection.Keys.FirstOrDefault(k => string.Equals(k.Key, key.Key, StringComparison.OrdinalIgnoreCase));
                    if (oldKey.Key == null)
                    {
                        sectionEl.Add(Key(key, new InsAttribute()));
                    }
                    else if (oldKey.Value != key.Value)
                    {
                        sectionEl.Add(Key(key, new UpdAttribute(), new XAttribute("value1", oldKey.Value)));
                    }
                }

                sectionEl.Add(oldSection.Keys.Where(k => !section.Keys.Any(n => string.Equals(n.Key, k.Key, StringComparison.OrdinalIgnoreCase)))
                                             .Select(k => Key(k, new DelAttribute())));
                if (sectionEl.HasElements)
                {
                    sectionEl.Add(new UpdAttribute());
                    changes.Add(sectionEl);
                }
            }

            foreach (var oldSection in oldIni.Where(o => !newIni.Any(s => string.Equals(s.Name, o.Name, StringComparison.OrdinalIgnoreCase))))
            {
                changes.Add(new XElement("section", new XAttribute("name", oldSection.Name), new DelAttribute(),
                                         oldSection.Keys.Select(k => Key(k, new DelAttribute()))));
            }

            element.Add(changes);
            return true;
        }

        private static XElement Key(KeyValuePair<string, string> key, params object[] content)
        {
            return new XElement("key", new XAttribute("name", key.Key), new XAttribute("value", key.Value), content);
        }

        /// <summary>
        /// The sections of the file, keys before the first section under a section without a
        /// name; null when the file is missing or a line is neither a section, a key, a comment
        /// nor blank.
        /// </summary>
        private static List<IniSection> Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !ZlpIOHelper.FileExists(path))
            {
                return null;
            }

            var sections = new List<IniSection>();
            IniSection current = null;
            string[] lines;
            using (var reader = new StreamReader(path, Encoding.Default, true))
            {
                lines = reader.ReadToEnd().Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            }

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new IniSection { Name = line.Substring(1, line.Length - 2).Trim() };
                    sections.Add(current);
                }
                else if (line.Contains("="))
                {
                    if (current == null)
                    {
                        current = new IniSection { Name = string.Empty };
                        sections.Add(current);
                    }

                    var split = line.IndexOf('=');
                    current.Keys.Add(new KeyValuePair<string, string>(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
                }
                else
                {
                    return null;
                }
            }

            return sections;
        }

        private class IniSection
        {
            public string Name { get; set; }

            public List<KeyValuePair<string, string>> Keys { get; } = new List<KeyValuePair<string, string>>();
        }
    }
}
