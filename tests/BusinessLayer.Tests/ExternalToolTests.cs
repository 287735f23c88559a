/*
 * Runs the external snapshot tool end to end against a TestMachine and checks what it produces.
 * The constructor sets useTool to "true" and registers the machine's drive and HKCU as scanned
 * items. Dispose clears those static lists and sets useTool back to "false". TakeBothSnapshots
 * takes snapshot 1, installs, adds an ini file and takes snapshot 2. Tests then read the .mgsn
 * archives, the diff XML from a compare, or the .cme file that CmeCreation writes from the
 * unpacked archives on a background worker. Other tests cover a corrupt snapshot, a cancelled
 * worker, a missing snapshot XML, the tool monitor's exit handling and a drive deselected mid-run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Capturing and comparing through the external snapshot tool, and making a .cme file.
    /// </summary>
    public class ExternalToolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// TestMachine, which Dispose releases.
        /// </summary>
        private readonly TestMachine machine = new TestMachine();

        public ExternalToolTests()
        {
            // The tool is enabled before any drive or root is listed. The lists are static
            // configuration shared by all tests, which is why Dispose empties them.
            UseTool("true");
            SnapshotConfiguration.LocalDrives.Add(new SnapshotConfiguration.ScannedItem { Name = machine.Drive, IsSelected = true });
            SnapshotConfiguration.RegistryRoots.Add(new SnapshotConfiguration.ScannedItem { Name = "HKCU", IsSelected = true });
        }

        public void Dispose()
        {
            // Clearing the static lists keeps this test's drive and HKCU from being scanned by the
            // next test. The tool is switched off last, so later tests run with useTool "false".
            SnapshotConfiguration.LocalDrives.Clear();
            SnapshotConfiguration.RegistryRoots.Clear();
            UseTool("false");
            machine.Dispose();
        }

        private static void UseTool(string useTool)
        {
            // Sets the attribute on the configuration node of the current tool, then calls
            // Configure so the tool is set up again from that node.
            SnapshotConfiguration.GetConfigurationNode((IConfigurationNode)ExternalSnapshotTool.Current).SetAttributeValue("useTool", useTool);
            ExternalSnapshotTool.Configure();
        }

        private void TakeBothSnapshots()
        {
            // Snapshot 1 comes before Install and snapshot 2 after it plus a new ini file. This
            // gives the compare removed (si 1), added (si 2) and changed (si 3) entries and an
            // ini-typed file to report.
            machine.TakeSnapshot(1);
            machine.Install();
            File.WriteAllText(Path.Combine(machine.Drive, "new.ini"), "[a]\nb=c\n");
            machine.TakeSnapshot(2);
        }

        /// <summary>
        /// Unpacks both archives into one folder, as the .cme file is made from.
        /// </summary>
        private string UnpackSnapshots()
        {
            // Both archives go into the same folder. ExtractToDirectory without overwrite throws
            // if a file already exists, so the two archives must hold distinct names
            // (ssMake_snapshot1 vs ssMake_snapshot2, snapshot1.xml vs snapshot2.xml), and this can
            // run once per test.
            var folder = Path.Combine(machine.Root, "cme_snapshots");
            ZipFile.ExtractToDirectory(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn"), folder);
            ZipFile.ExtractToDirectory(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot2.mgsn"), folder);
            return folder;
        }

        /// <summary>
        /// Starts CmeCreation and returns the input so the caller can wait on its BackgroundWorker.
        /// The .cme lands in machine.Root, named after Environment.MachineName.
        /// </summary>
        private CompareSnapShotsInput CmeInput(string folder)
        {
            var input = new CompareSnapShotsInput(folder, new TestMachine.Watcher()) { CmePath = machine.Root };
            SnapshotComparer.CmeCreation(input);
            return input;
        }

        private static void WaitFor(BackgroundWorker worker)
        {
            // Polls IsBusy every 100 ms with a two-minute cap. On timeout it returns quietly, so
            // the following asserts fail instead of the test hanging.
            var until = DateTime.Now.AddMinutes(2);
            while (worker.IsBusy && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void Tool_CapturesAndComparesTheDrivesAndRegistryRoots()
        {
            TakeBothSnapshots();

            using (var archive = ZipFile.OpenRead(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn")))
            {
                // Only .log and .snap entries are compared, so other archive entries do not
                // matter. There must be exactly one of each, named after the snapshot.
                Assert.Equal(new[] { "ssMake_snapshot1.log", "ssMake_snapshot1.snap" },
                             archive.Entries.Select(e => e.Name).Where(n => n.EndsWith(".log") || n.EndsWith(".snap")).OrderBy(n => n));
                // The .snap is UTF-16 text, hence Encoding.Unicode; Single throws unless exactly
                // one entry has that name.
                using (var reader = new StreamReader(archive.Entries.Single(e => e.Name == "ssMake_snapshot1.snap").Open(), Encoding.Unicode))
                {
                    var snap = reader.ReadToEnd();
                    Assert.Contains("data.bin", snap);
                    Assert.Contains("Setting", snap);
                }
            }

            var watcher = machine.Compare(new CompareSnapShotsInput(SnapshotConfiguration.SnapShotFolder, new TestMachine.Watcher())
            {
                DiffFilePath = Path.Combine(machine.Root, "diff.xml")
            });

            // The reported file name is snapshot_test_app-2.1.xml, not diff.xml from DiffFilePath,
            // so the diff is loaded from the watcher's path.
            Assert.Equal("snapshot_test_app-2.1.xml", Path.GetFileName(watcher.DiffPath));
            var diff = XDocument.Load(watcher.DiffPath);
            // ToDictionary throws on a repeated id, so each file id must occur once under
            // localdrives. si 3 is the changed data.bin, 2 the added file and 1 the removed one.
            var files = diff.Root.Element("localdrives").Descendants("file").ToDictionary(f => (string)f.Attribute("id"));
            Assert.Equal("3", (string)files["data.bin"].Attribute("si"));
            Assert.Equal("2", (string)files["added.dat"].Attribute("si"));
            Assert.Equal("1", (string)files["old.dat"].Attribute("si"));
            Assert.Equal("ini", (string)files["new.ini"].Attribute("type"));
            Assert.Equal("2", (string)diff.Root.Element("registry").Descendants("value").Single(v => (string)v.Attribute("id") == "added").Attribute("si"));
            Assert.Equal(@"C:\svc.exe", (string)diff.Root.Element("services").Element("service").Attribute("PathName1"));
        }

        [Fact]
        public void CmeCreation_WritesTheMachinesCmeFileOnlyWhenTheToolSucceeds()
        {
            TakeBothSnapshots();
            var folder = UnpackSnapshots();
            var cme = Path.Combine(machine.Root, Environment.MachineName + ".cme");
            var secondSnap = Path.Combine(folder, "ssMake_snapshot2.snap");
            var goodSnap = File.ReadAllBytes(secondSnap);
            // Overwriting the second .snap with UTF-16 text that is not a snapshot makes the first
            // run fail. The good bytes are kept to restore it for the second run.
            File.WriteAllText(secondSnap, "not a snapshot", Encoding.Unicode);

            WaitFor(CmeInput(folder).BackgroundWorker);
            // The failed run writes no .cme and leaves snapshot1.xml in the folder.
            Assert.False(File.Exists(cme));
            Assert.True(File.Exists(Path.Combine(folder, "snapshot1.xml")));

            File.WriteAllBytes(secondSnap, goodSnap);
            WaitFor(CmeInput(folder).BackgroundWorker);

            // After a successful run the .cme has root cmeFile and a services section, and both
            // snapshot XML files are gone from the folder.
            var changes = XDocument.Parse(File.ReadAllText(cme));
            Assert.Equal("cmeFile", changes.Root.Name.LocalName);
            Assert.Contains(changes.Descendants("file"), f => (string)f.Attribute("id") == "added.dat" && (string)f.Attribute("si") == "2");
            Assert.NotNull(changes.Root.Element("services"));
            Assert.False(File.Exists(Path.Combine(folder, "snapshot1.xml")));
            Assert.False(File.Exists(Path.Combine(folder, "snapshot2.xml")));
        }

        [Fact]
        public void CmeCreation_CancelledWorker_EndsInProcessCanceled()
        {
            TakeBothSnapshots();
            var input = new CompareSnapShotsInput(UnpackSnapshots(), new TestMachine.Watcher()) { CmePath = machine.Root };
            var watcher = (TestMachine.Watcher)input.Watcher;

            // CancelAsync right after CmeCreation starts the worker. Within a minute the watcher's
            // last message must be ProcessCanceled, and no .cme may exist.
            SnapshotComparer.CmeCreation(input);
            input.BackgroundWorker.CancelAsync();

            Assert.True(watcher.Done.Wait(TimeSpan.FromMinutes(1)));
            Assert.Equal("ProcessCanceled", watcher.Heard.Last());
            Assert.False(File.Exists(Path.Combine(machine.Root, Environment.MachineName + ".cme")));
        }

        [Fact]
        public void CmeCreation_MissingSnapshot_StopsTheToolsCompareAndEndsInProcessError()
        {
            TakeBothSnapshots();
            var folder = UnpackSnapshots();
            // Without snapshot2.xml the tool's compare cannot run. The worker must end with
            // ProcessError, and the current tool's monitor must report Error.
            File.Delete(Path.Combine(folder, "snapshot2.xml"));
            var input = new CompareSnapShotsInput(folder, new TestMachine.Watcher()) { CmePath = machine.Root };
            var watcher = (TestMachine.Watcher)input.Watcher;

            SnapshotComparer.CmeCreation(input);

            Assert.True(watcher.Done.Wait(TimeSpan.FromMinutes(1)));
            Assert.Equal("ProcessError", watcher.Heard.Last());
            Assert.True(ExternalSnapshotTool.Current.Monitor.Error);
        }

        [Fact]
        public void ToolMonitor_FailedOrCancelledRunIsAnError()
        {
            var monitor = new SsMakeToolMonitor(null);
            var worker = TestMachine.Worker();
            var result = Path.Combine(machine.Root, "result.xml");

            // Wait with nothing prepared must leave Error false.
            monitor.Wait(worker);
            Assert.False(monitor.Error);

            // sh exits with code 3, and that non-zero exit counts as an error.
            var failing = new Process { StartInfo = { FileName = "sh", Arguments = "-c \"exit 3\"", UseShellExecute = false } };
            monitor.Prepare(failing, new ToolOperationData(machine.Root, 0, result));
            failing.Start();
            monitor.StartMonitoring();
            monitor.Wait(worker);
            Assert.True(monitor.Error);

            // touch exits 0 and creates the result path given in ToolOperationData. Error goes
            // back to false, so the flag from the failed run does not carry over to the next run.
            var writing = new Process { StartInfo = { FileName = "touch", Arguments = "\"" + result + "\"", UseShellExecute = false } };
            monitor.Prepare(writing, new ToolOperationData(machine.Root, 0, result));
            writing.Start();
            monitor.StartMonitoring();
            monitor.Wait(worker);
            Assert.False(monitor.Error);

            // sleep 30 is still running when the worker is cancelled. Wait must report an error,
            // and the test expects the process to have exited, so cancelling ends the tool's
            // process. TestMachine.Worker must allow cancellation, or CancelAsync throws
            // InvalidOperationException.
            var running = new Process { StartInfo = { FileName = "sleep", Arguments = "30", UseShellExecute = false } };
            monitor.Prepare(running, new ToolOperationData(machine.Root, 0, result));
            running.Start();
            monitor.StartMonitoring();
            worker.CancelAsync();
            monitor.Wait(worker);
            Assert.True(monitor.Error);
            Assert.True(running.HasExited);
        }
    
        [Fact]
        public void Tool_DeselectedDriveStopsItsRunAndIsLeftOut()
        {
            // /usr goes first in the list so it is scanned before the machine's drive. A
            // background thread waits for its ExecutionStarted state, lets it run 300 ms and then
            // deselects it mid-scan. IsBackground keeps that loop from holding the process open if
            // the state never arrives.
            var big = new SnapshotConfiguration.ScannedItem { Name = "/usr", IsSelected = true };
            SnapshotConfiguration.LocalDrives.Insert(0, big);
            new Thread(() =>
            {
                while (big.State != SnapshotConfiguration.ScanState.ExecutionStarted)
                {
                    Thread.Sleep(10);
                }

                Thread.Sleep(300);
                big.IsSelected = false;
            }) { IsBackground = true }.Start();

            machine.TakeSnapshot(1);

            // Every /proc entry's cmdline is searched: no ssMake.exe process may remain. The .snap
            // must leave /usr out and still list data.bin from the other drive.
            Assert.DoesNotContain(Directory.GetDirectories("/proc"), p => File.Exists(p + "/cmdline") && File.ReadAllText(p + "/cmdline").Contains("ssMake.exe"));
            using (var archive = ZipFile.OpenRead(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn")))
            using (var reader = new StreamReader(archive.Entries.Single(e => e.Name == "ssMake_snapshot1.snap").Open(), Encoding.Unicode))
            {
                var snap = reader.ReadToEnd();
                Assert.DoesNotContain("/usr", snap);
                Assert.Contains("data.bin", snap);
            }
        }
    }
}
