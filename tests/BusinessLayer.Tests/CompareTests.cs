/*
 * Drives the whole comparison end to end on a TestMachine. Each test takes numbered snapshots,
 * sometimes installs the test application between them, and runs the compare with an input built
 * by Input. It then checks the event names the Watcher heard and the XML diff it points to.
 * Because SnapshotConfiguration.SnapShotFolder is reached through its type, the sequential run set
 * for the assembly keeps one test at a time using it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Comparing two snapshots into a diff file.
    /// </summary>
    public class CompareTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test and calls Dispose after it, so each test
        /// starts from its own TestMachine.
        /// </summary>
        private readonly TestMachine machine = new TestMachine();

        public void Dispose()
        {
            machine.Dispose();
        }

        /// <summary>
        /// With folder2 left null, one folder is passed, as the tests do with SnapShotFolder after
        /// snapshots 1 and 2. With two arguments, two archive paths are passed. The first test
        /// expects the diff in DiffFilePath's folder but under a product-based name, not diff.xml.
        /// </summary>
        private CompareSnapShotsInput Input(string folder, string folder2 = null)
        {
            return new CompareSnapShotsInput(folder, new TestMachine.Watcher(), folder2)
            {
                DiffFilePath = Path.Combine(machine.Root, "diff.xml")
            };
        }

        /// <summary>
        /// Single throws unless exactly one element matches, so each lookup also asserts that the
        /// id occurs once in the diff.
        /// </summary>
        private static XElement Single(XDocument diff, string element, string id)
        {
            return diff.Descendants(element).Single(e => (string)e.Attribute("id") == id);
        }

        [Fact]
        public void CompareShapshots_WritesTheChangesIntoAProductNamedDiff()
        {
            // Snapshot 1, the install and then snapshot 2 give the before and after states that
            // the diff is expected to describe.
            machine.TakeSnapshot(1);
            machine.Install();
            machine.TakeSnapshot(2);
            var input = Input(SnapshotConfiguration.SnapShotFolder);
            input.ExclusionList = new ExclusionList();
            // The anchored pattern matches added.dat alone. The diff is still expected to list
            // that file, but with incl 0, while the registry value added, not excluded, gets incl
            // 1.
            input.ExclusionList.Add("file", ExlusionListItemType.Exclusion, "", @"^added\.dat$", "");

            var watcher = machine.Compare(input);

            // Exactly these two events in this order: success is expected to raise no other event.
            Assert.Equal(new[] { "CompareStarted", "DiffFileCreated" }, watcher.Heard);
            // The expected name joins the product element's name, lower-cased with spaces as
            // underscores, to its display version: Snapshot Test App and 2.1 give
            // snapshot_test_app-2.1.xml.
            Assert.Equal("snapshot_test_app-2.1.xml", Path.GetFileName(watcher.DiffPath));
            Assert.Equal(machine.Root, Path.GetDirectoryName(watcher.DiffPath));
            var diff = XDocument.Load(watcher.DiffPath);
            Assert.Equal("0", (string)Single(diff, "file", "added.dat").Attribute("incl"));
            var data = Single(diff, "file", "data.bin");
            // si 3 marks a file present in both snapshots that changed; size1 keeps its size from
            // the first snapshot, 4.
            Assert.Equal("3", (string)data.Attribute("si"));
            Assert.Equal("4", (string)data.Attribute("size1"));
            // si 1 marks a file found only in the first snapshot.
            Assert.Equal("1", (string)Single(diff, "file", "old.dat").Attribute("si"));
            // notes.txt is expected to be absent from the diff altogether.
            Assert.DoesNotContain(diff.Descendants("file"), f => (string)f.Attribute("id") == "notes.txt");
            // A changed ini file is expected to carry an iniFile element whose keys show the new
            // value and whose added sections are marked act ins.
            var ini = Single(diff, "file", "settings.ini").Element("iniFile");
            Assert.Equal("changed", (string)ini.Descendants("key").Single(k => (string)k.Attribute("name") == "key").Attribute("value"));
            Assert.Equal("ins", (string)ini.Descendants("section").Single(k => (string)k.Attribute("name") == "extra").Attribute("act"));
            var setting = Single(diff, "value", "setting");
            Assert.Equal("3", (string)setting.Attribute("si"));
            // origin holds the value's text from the first snapshot, on.
            Assert.Equal("on", setting.Element("origin").Value);
            Assert.Equal("1", (string)Single(diff, "value", "added").Attribute("incl"));
            // The id puts the scope in front of the variable name. si 4 and a case containing
            // [~];C:\More mark text appended to the old value.
            var variable = Single(diff, "var", "machine.snaptest_sys");
            Assert.Equal("4", (string)variable.Attribute("si"));
            Assert.Contains(variable.Elements("case"), c => c.Value.Contains("[~];C:\\More"));
            // PathName1 keeps the service's path from the first snapshot.
            Assert.Equal(@"C:\svc.exe", (string)Single(diff, "service", "snapsvc").Attribute("PathName1"));
            // The user-scope variable is expected to be left out of the diff.
            Assert.DoesNotContain(diff.Descendants("var"), v => (string)v.Attribute("id") == "user.snaptest_user");
            // The product element sits directly under the root, with the name, publisher and
            // display version behind the diff's file name.
            var product = diff.Root.Element("product");
            Assert.Equal("Snapshot Test App", (string)product.Attribute("name"));
            Assert.Equal("Test Publisher", (string)product.Attribute("publisher"));
            Assert.Equal("2.1", (string)product.Attribute("displayversion"));
        }
    
        [Fact]
        public void CompareShapshots_TwoArchivesOfOtherFolders_CompareTheSameWay()
        {
            machine.TakeSnapshot(1);
            machine.Install();
            machine.TakeSnapshot(2);
            // Moving both archives out of SnapShotFolder under new names checks that the compare
            // reads the two paths it is given.
            var before = Path.Combine(machine.Root, "before.mgsn");
            var after = Path.Combine(machine.Root, "after.mgsn");
            File.Move(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn"), before);
            File.Move(Path.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot2.mgsn"), after);

            var watcher = machine.Compare(Input(before, after));

            Assert.Equal("DiffFileCreated", watcher.Heard.Last());
            var diff = XDocument.Load(watcher.DiffPath);
            Assert.Equal("3", (string)Single(diff, "file", "data.bin").Attribute("si"));
            // settings.ini is expected to carry parsed 1 on this path as well.
            Assert.Equal("1", (string)Single(diff, "file", "settings.ini").Attribute("parsed"));
        }

        [Fact]
        public void CompareShapshots_MissingSecondSnapshot_EndsInProcessError()
        {
            // Only snapshot 1 exists, so the compare is expected to start, fail with ProcessError
            // and write no diff.
            machine.TakeSnapshot(1);
            var input = Input(SnapshotConfiguration.SnapShotFolder);

            var watcher = machine.Compare(input);

            Assert.Equal(new[] { "CompareStarted", "ProcessError" }, watcher.Heard);
            Assert.False(File.Exists(input.DiffFilePath));
        }

        [Fact]
        public void CompareShapshots_CancelledWorker_EndsInProcessCanceled()
        {
            machine.TakeSnapshot(1);
            machine.TakeSnapshot(2);
            var input = Input(SnapshotConfiguration.SnapShotFolder);
            // The cast holds because Input always creates a TestMachine.Watcher.
            var watcher = (TestMachine.Watcher)input.Watcher;

            // Called directly instead of through machine.Compare, so cancellation is requested
            // right after the call returns, while the work may still run.
            SnapshotComparer.CompareShapshots(input);
            input.BackgroundWorker.CancelAsync();

            // Done must be signalled within a minute. The compare should end in ProcessCanceled
            // and leave neither the diff nor its temporary snapshot folder.
            Assert.True(watcher.Done.Wait(TimeSpan.FromMinutes(1)));
            Assert.Equal("ProcessCanceled", watcher.Heard.Last());
            Assert.False(File.Exists(input.DiffFilePath));
            Assert.False(Directory.Exists(input.TempSnapshotFolder));
        }
    }
}
