// Stand-in for the machine-wide change monitor (a host program that can't be had here): it
// watches the folders named in SYSTEMMONITOR_PATHS (separated by Path.PathSeparator) and writes
// the files created (si 2), changed (si 3) and deleted (si 1) since Start in the snapshot format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SystemMonitoring
{
    public class SystemMonitor
    {
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private readonly Dictionary<string, string> changes = new Dictionary<string, string>();

        public void Start()
        {
            Stop();
            var paths = (Environment.GetEnvironmentVariable("SYSTEMMONITOR_PATHS") ?? string.Empty)
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var path in paths.Where(Directory.Exists))
            {
                var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true };
                watcher.Created += (s, e) => Record(e.FullPath, "2");
                watcher.Changed += (s, e) => Record(e.FullPath, "3");
                watcher.Deleted += (s, e) => Record(e.FullPath, "1");
                watcher.Renamed += (s, e) =>
                {
                    Record(e.OldFullPath, "1");
                    Record(e.FullPath, "2");
                };
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
        }

        public void Stop()
        {
            foreach (var watcher in watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            watchers.Clear();
            lock (changes)
            {
                changes.Clear();
            }
        }

        public void Stop(string xmlPath)
        {
            var localDrives = new XElement("localdrives");
            lock (changes)
            {
                foreach (var folder in changes.GroupBy(change => Path.GetDirectoryName(change.Key)))
                {
                    localDrives.Add(new XElement("dir",
                        new XAttribute("path", folder.Key),
                        new XAttribute("id", folder.Key.ToLowerInvariant()),
                        folder.Select(change => new XElement("file",
                            new XAttribute("name", Path.GetFileName(change.Key)),
                            new XAttribute("id", Path.GetFileName(change.Key).ToLowerInvariant()),
                            new XAttribute("si", change.Value)))));
                }
            }

            Stop();
            new XDocument(new XElement("monitoring", localDrives)).Save(xmlPath);
        }

        /// <summary>
        /// A file created since Start stays created when it changes, and is forgotten when it is
        /// deleted again; folders are not listed.
        /// </summary>
        private void Record(string path, string si)
        {
            if (Directory.Exists(path))
            {
                return;
            }

            lock (changes)
            {
                string earlier;
                var known = changes.TryGetValue(path, out earlier);
                if (known && earlier == "2" && si == "3")
                {
                    return;
                }

                if (known && earlier == "2" && si == "1")
                {
                    changes.Remove(path);
                    return;
                }

                if (known && earlier == "1" && si == "2")
                {
                    si = "3";
                }

                changes[path] = si;
            }
        }
    }
}
