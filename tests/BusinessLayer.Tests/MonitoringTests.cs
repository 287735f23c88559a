/*
 * Tests capture in Monitoring mode instead of snapshotting. The constructor makes a watched folder
 * holding two files, points SYSTEMMONITOR_PATHS at it and switches the static packaging method.
 * Dispose switches it back to Snapshotting and clears the variable. Between snapshot 1 and 2 the
 * tests change the folder and the WMI service list, then read monitoring.xml, the compare's diff
 * or the .cme file. The last test removes monitoring.xml and checks that the compare logs the
 * EXTERNALDIFF_NOTFOUND text and writes no diff.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using log4net.Appender;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Capturing by monitoring the machine instead of snapshotting it.
    /// </summary>
    public class MonitoringTests : IDisposable
    {
        private readonly TestMachine machine = new TestMachine();
        private readonly string watched;

        public MonitoringTests()
        {
            // The folder starts with changed.txt and deleted.dat, so one can be changed and the
            // other removed between the two snapshots.
            watched = Path.Combine(machine.Root, "watched");
            Directory.CreateDirectory(watched);
            File.WriteAllText(Path.Combine(watched, "changed.txt"), "before");
            File.WriteAllText(Path.Combine(watched, "deleted.dat"), "gone soon");
            Environment.SetEnvironmentVariable("SYSTEMMONITOR_PATHS", watched);
            // PackagingMethod is static, so Dispose must set it back to Snapshotting or other test
            // classes would capture by monitoring.
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.Monitoring;
            Directory.CreateDirectory(SnapshotConfiguration.SnapShotFolder);
        }

        public void Dispose()
        {
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.Snapshotting;
            Environment.SetEnvironmentVariable("SYSTEMMONITOR_PATHS", null);
            machine.Dispose();
        }

        private CompareSnapShotsInput Input()
        {
            return new CompareSnapShotsInput(SnapshotConfiguration.SnapShotFolder, new TestMachine.Watcher())
            {
                DiffFilePath = Path.Combine(machine.Root, "diff.xml")
            };
        }

        [Fact]
        public void Monitoring_CapturesTheChangedFilesBesideTheInProcessSections()
        {
            machine.TakeSnapshot(1);
            // Between the snapshots a shortcut and an ini file are created, changed.txt is
            // rewritten and deleted.dat removed. NewSvc is added to the machine's WMI data and
            // saved, so snapshot 2 sees the new service.
            new ShortcutFile { Target = @"C:\App\app.exe" }.Save(Path.Combine(watched, "App.lnk"));
            File.WriteAllText(Path.Combine(watched, "app.ini"), "[main]\nkey=value\n");
            File.WriteAllText(Path.Combine(watched, "changed.txt"), "after the change");
            File.Delete(Path.Combine(watched, "deleted.dat"));
            machine.Wmi.Add(new XElement("Win32_Service", new XAttribute("Name", "NewSvc"), new XAttribute("PathName", @"C:\new.exe"),
                                         new XAttribute("StartMode", "Manual"), new XAttribute("StartName", "LocalSystem")));
            machine.SaveWmi();
            Thread.Sleep(1500);
            machine.TakeSnapshot(2);

            var monitoring = XDocument.Load(Path.Combine(SnapshotConfiguration.SnapShotFolder, "monitoring.xml"));
            // Keyed by file name; ToDictionary throws if two files share one. si is 2 for the
            // created files, 3 for the changed one and 1 for the deleted one.
            var si = monitoring.Descendants("file").ToDictionary(f => (string)f.Attribute("name"), f => (string)f.Attribute("si"));
            Assert.Equal("2", si["App.lnk"]);
            Assert.Equal("2", si["app.ini"]);
            Assert.Equal("3", si["changed.txt"]);
            Assert.Equal("1", si["deleted.dat"]);

            var watcher = machine.Compare(Input());

            var diff = XDocument.Load(watcher.DiffPath);
            // In the diff the shortcut is typed lnk with its target read out, and the ini file is
            // typed ini and parsed. The new service appears with the lower-case id newsvc, and no
            // registry section is written in this mode.
            var files = diff.Root.Element("localdrives").Descendants("file").ToDictionary(f => (string)f.Attribute("name"));
            Assert.Equal("lnk", (string)files["App.lnk"].Attribute("type"));
            Assert.Equal(@"C:\App\app.exe", (string)files["App.lnk"].Element("shortcut").Attribute("target"));
            Assert.Equal("ini", (string)files["app.ini"].Attribute("type"));
            Assert.Equal("1", (string)files["app.ini"].Attribute("parsed"));
            Assert.Contains(diff.Root.Element("services").Elements("service"), s => (string)s.Attribute("id") == "newsvc");
            Assert.Null(diff.Root.Element("registry"));
        }

        [Fact]
        public void Monitoring_CmeCreation_WritesTheMonitoredChanges()
        {
            machine.TakeSnapshot(1);
            File.WriteAllText(Path.Combine(watched, "changed.txt"), "after the change");
            Thread.Sleep(1500);
            machine.TakeSnapshot(2);
            var folder = Path.Combine(machine.Root, "cme_snapshots");
            ZipFile.ExtractToDirectory(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn"), folder);
            ZipFile.ExtractToDirectory(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot2.mgsn"), folder);
            var input = new CompareSnapShotsInput(folder, new TestMachine.Watcher()) { CmePath = machine.Root };

            SnapshotComparer.CmeCreation(input);
            // Waits for the worker with no time cap, polling every 100 ms.
            while (input.BackgroundWorker.IsBusy)
            {
                Thread.Sleep(100);
            }

            var cme = XDocument.Parse(File.ReadAllText(Path.Combine(machine.Root, Environment.MachineName + ".cme")));
            Assert.Equal("3", (string)cme.Descendants("file").Single(f => (string)f.Attribute("name") == "changed.txt").Attribute("si"));
        }

        [Fact]
        public void Monitoring_CompareWithoutMonitoringResult_WritesNoDiff()
        {
            // The MemoryAppender collects log events so the test can look for the not-found
            // message. The repository is reset at the end so the appender does not gather later
            // tests' events.
            var log = new MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log);
            machine.TakeSnapshot(1);
            machine.TakeSnapshot(2);
            // Both snapshots exist, but monitoring.xml is removed before the compare, so no diff
            // file may be written.
            File.Delete(Path.Combine(SnapshotConfiguration.SnapShotFolder, "monitoring.xml"));
            var input = Input();

            machine.Compare(input);

            Assert.False(File.Exists(input.DiffFilePath));
            Assert.Contains(log.GetEvents(), e => e.RenderedMessage == Messages.GetText("EXTERNALDIFF_NOTFOUND"));
            log4net.LogManager.GetRepository().ResetConfiguration();
        }
    }
}
