/*
 * Runs SnapshotHelper.CreateSnapShot and EnumerationHelper.EnumFiles against a TestMachine, whose
 * drive folder, WMI file and registry key are what the snapshot reads. The resulting zip archives
 * are then read back as XML for the asserts. Each test gets a fresh machine through the
 * constructor and Dispose. The permission flag and the local-drive list are static, so the tests
 * that change them restore them in finally blocks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Taking a snapshot of the machine into an archive.
    /// </summary>
    public class SnapshotTests : IDisposable
    {
        private readonly TestMachine machine = new TestMachine();
        private readonly string root;
        private readonly string drive;

        public SnapshotTests()
        {
            root = machine.Root;
            drive = machine.Drive;
        }

        public void Dispose()
        {
            machine.Dispose();
        }

        private static BackgroundWorker Worker()
        {
            return TestMachine.Worker();
        }

        /// <summary>
        /// Entry names are normalised to forward slashes for the asserts. The XML entry is found by
        /// its file name wherever it sits in the archive, and Single throws if it is absent or
        /// appears twice.
        /// </summary>
        private static XDocument ReadArchive(string archive, int snapshotId, out string[] entries)
        {
            using (var zip = ZipFile.OpenRead(archive))
            {
                entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
                using (var stream = zip.Entries.Single(e => e.Name == "snapshot" + snapshotId + ".xml").Open())
                {
                    return XDocument.Load(stream);
                }
            }
        }

        [Fact]
        public void CreateSnapShot_TakesBothSnapshotsIntoArchives()
        {
            var resultFolder = SnapshotConfiguration.SnapShotFolder;
            // Turning the permissions snapshot on makes the archive hold
            // permission_snapshot_1.xml; the flag is static, so the finally block turns it off
            // again.
            SnapshotConfiguration.PermissionsSnapshot.IsSelected = true;
            try
            {
                for (int id = 1; id <= 2; id++)
                {
                    // Takes snapshot 1 and then 2 into the same folder, copying files; the
                    // temporary folder must be gone after each run.
                    var input = new CreateSnapShotInput(resultFolder, id, true, null) { BackgroundWorker = Worker() };
                    SnapshotHelper.CreateSnapShot(input.TempSnapshotPath, input.SnapShotId, input.SnapShotPath, input.BackgroundWorker, input.CopyFiles);
                    Assert.False(Directory.Exists(input.TempSnapshotPath));
                }
            }
            finally
            {
                SnapshotConfiguration.PermissionsSnapshot.IsSelected = false;
            }

            var firstArchive = Path.Combine(resultFolder, "snapshot1.mgsn");
            var written = File.GetLastWriteTimeUtc(firstArchive);
            var again = new CreateSnapShotInput(resultFolder, 1, true);
            // Taking snapshot 1 again into a folder that already holds its archive leaves the
            // write time unchanged, so the existing archive is kept; the temporary folder is still
            // removed.
            SnapshotHelper.CreateSnapShot(again.TempSnapshotPath, 1, resultFolder, Worker(), true);
            Assert.Equal(written, File.GetLastWriteTimeUtc(firstArchive));
            Assert.False(Directory.Exists(again.TempSnapshotPath));

            string[] entries;
            var snapshot1 = ReadArchive(Path.Combine(resultFolder, "snapshot1.mgsn"), 1, out entries);
            // Copied text files sit under txt_files in the archive, and the length check rules out
            // a bare folder entry.
            Assert.Contains(entries, e => e.StartsWith("txt_files/") && e.Length > "txt_files/".Length);
            Assert.Contains("permission_snapshot_1.xml", entries);
            var snapshot2 = ReadArchive(Path.Combine(resultFolder, "snapshot2.mgsn"), 2, out entries);

            foreach (var pair in new[] { Tuple.Create(snapshot1, "1"), Tuple.Create(snapshot2, "2") })
            {
                var snapshot = pair.Item1.Root;
                // App.lnk is typed lnk although it holds plain text. data.bin is 4 bytes, and
                // every file carries the snapshot number as its si.
                var files = snapshot.Element("localdrives").Descendants("file").ToDictionary(f => (string)f.Attribute("name"));
                Assert.Equal("ini", (string)files["settings.ini"].Attribute("type"));
                Assert.Equal("app", (string)files["notes.txt"].Attribute("type"));
                Assert.Equal("lnk", (string)files["App.lnk"].Attribute("type"));
                Assert.Equal("file", (string)files["data.bin"].Attribute("type"));
                Assert.Equal("4", (string)files["data.bin"].Attribute("size"));
                Assert.All(files.Values, f => Assert.Equal(pair.Item2, (string)f.Attribute("si")));
                // The <SYSTEM> variable lands under machine and the one owned by the current user
                // under user, each value inside a case element.
                Assert.Equal(@"C:\Tools", snapshot.Element("env_vars").Element("machine").Elements("var").Single(v => (string)v.Attribute("name") == "SNAPTEST_SYS").Element("case").Value);
                Assert.Equal("user value", snapshot.Element("env_vars").Element("user").Elements("var").Single(v => (string)v.Attribute("name") == "SNAPTEST_USER").Element("case").Value);
                Assert.Equal(@"C:\svc.exe", (string)snapshot.Element("services").Element("service").Attribute("pathName"));
                // The adapter's name attribute carries the WMI DeviceID, 7, rather than its Name.
                Assert.Equal("7", (string)snapshot.Element("networkConnectionsAndAdapters").Element("netAdapter").Attribute("name"));
                // The registry key SnapshotTest appears with the id snapshottest.
                var setting = snapshot.Element("registry").Descendants("key").Single(k => (string)k.Attribute("id") == "snapshottest").Element("value");
                Assert.Equal("on", setting.Value);
            }
        }
    
        [Fact]
        public void CreateSnapShot_CancelledWorker_LeavesNoArchive()
        {
            var input = new CreateSnapShotInput(root, 1, true);
            var worker = Worker();
            // Calling CancelAsync before the run sets CancellationPending, which needs the
            // WorkerSupportsCancellation that TestMachine.Worker turns on. The run then leaves
            // neither an archive nor the temporary folder.
            worker.CancelAsync();

            SnapshotHelper.CreateSnapShot(input.TempSnapshotPath, 1, root, worker, true);

            Assert.False(File.Exists(Path.Combine(root, "snapshot1.mgsn")));
            Assert.False(Directory.Exists(input.TempSnapshotPath));
        }

        [Fact]
        public void CreateSnapShot_ArchiveThatFails_ThrowsAndLeavesNoPartialArchive()
        {
            var input = new CreateSnapShotInput(root, 2, false);
            Directory.CreateDirectory(input.TempSnapshotPath);
            // Uses the Unix ln tool to put a symbolic link to a missing file in the temporary
            // folder before the run, with file copying off.
            Process.Start("ln", "-s /nonexistent/file \"" + Path.Combine(input.TempSnapshotPath, "broken") + "\"").WaitForExit();

            // With that link present the run throws ApplicationException, and neither a partial
            // archive nor the temporary folder remains.
            Assert.Throws<ApplicationException>(() => SnapshotHelper.CreateSnapShot(input.TempSnapshotPath, 2, root, Worker(), false));

            Assert.False(File.Exists(Path.Combine(root, "snapshot2.mgsn")));
            Assert.False(Directory.Exists(input.TempSnapshotPath));
        }

        [Fact]
        public void EnumFiles_SkipsExcludedFoldersAndTypesFiles()
        {
            // System Volume Information is skipped by its name. The work folder is skipped through
            // its entry in the static AbsExclList, which is built with a backslash like the root
            // passed to EnumFiles.
            Directory.CreateDirectory(Path.Combine(drive, "System Volume Information"));
            File.WriteAllText(Path.Combine(drive, "System Volume Information", "tracking.log"), "x");
            Directory.CreateDirectory(Path.Combine(drive, "work"));
            File.WriteAllText(Path.Combine(drive, "work", "snapshot1.xml"), "x");
            // A three-byte ini gets no cp and so no copy, and Upper.LNK, unlike App.lnk, is typed
            // file.
            File.WriteAllText(Path.Combine(drive, "small.ini"), "[a]");
            File.WriteAllText(Path.Combine(drive, "Upper.LNK"), "x");
            SnapshotHelper.AbsExclList.Add(drive + "\\work");
            // Copies made for snapshot 1 are written under the static TempPath.
            SnapshotHelper.TempPath = Path.Combine(root, "txt_files");
            Directory.CreateDirectory(SnapshotHelper.TempPath);

            var first = new XElement("localdrives");
            // Snapshot 1 records cp as a name under TempPath, where the copy was written; snapshot
            // 2 records cp as a path that File.Exists finds directly.
            EnumerationHelper.EnumFiles(drive + "\\", first, 1, drive);
            var second = new XElement("localdrives");
            EnumerationHelper.EnumFiles(drive + "\\", second, 2, drive);

            var dirs = first.Descendants("dir").Select(d => (string)d.Attribute("path")).ToList();
            Assert.Contains("Nested", dirs);
            Assert.DoesNotContain("work", dirs);
            Assert.DoesNotContain("System Volume Information", dirs);
            var files = first.Descendants("file").ToDictionary(f => (string)f.Attribute("name"));
            Assert.Null(files["small.ini"].Attribute("cp"));
            Assert.Equal("file", (string)files["Upper.LNK"].Attribute("type"));
            var copy = Path.Combine(SnapshotHelper.TempPath, (string)files["settings.ini"].Attribute("cp"));
            // The copy holds the ini text as it was when snapshot 1 was taken.
            Assert.Equal("[main]\nkey=value\nold=gone\n", File.ReadAllText(copy));
            var live = second.Descendants("file").Single(f => (string)f.Attribute("name") == "settings.ini");
            Assert.True(File.Exists((string)live.Attribute("cp")));
        }

        [Fact]
        public void ProgressState_FinishesWhenEverySelectedItemIsScanned()
        {
            // Only selected drives count: E: stays NotStarted yet does not hold back the finish.
            var scanned = new SnapshotConfiguration.ScannedItem { Name = "D:", IsSelected = true };
            var ignored = new SnapshotConfiguration.ScannedItem { Name = "E:", IsSelected = false };
            SnapshotConfiguration.LocalDrives.Add(scanned);
            SnapshotConfiguration.LocalDrives.Add(ignored);
            try
            {
                SnapshotConfiguration.ProgressState.Reset();
                // Services, devices and permissions are marked Completed, so only the drive
                // decides the result.
                SnapshotConfiguration.ServicesSnapshot.State = SnapshotConfiguration.ScanState.Completed;
                SnapshotConfiguration.DevicesSnapshot.State = SnapshotConfiguration.ScanState.Completed;
                SnapshotConfiguration.PermissionsSnapshot.State = SnapshotConfiguration.ScanState.Completed;
                scanned.State = SnapshotConfiguration.ScanState.ExecutionStarted;
                Assert.False(SnapshotConfiguration.ProgressState.IsScanFinished);

                scanned.State = SnapshotConfiguration.ScanState.ScanFinished;
                Assert.True(SnapshotConfiguration.ProgressState.IsScanFinished);

                // Reset puts the drive back to NotStarted, and the scan no longer counts as
                // finished.
                SnapshotConfiguration.ProgressState.Reset();
                Assert.Equal(SnapshotConfiguration.ScanState.NotStarted, scanned.State);
                Assert.False(SnapshotConfiguration.ProgressState.IsScanFinished);
            }
            finally
            {
                // LocalDrives is static, and clearing it keeps these items out of later tests.
                SnapshotConfiguration.LocalDrives.Clear();
            }
        }
    }
}
