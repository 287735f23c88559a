/*
 * Exercises the comparison rules on hand-written XElement fragments, with no machine and no
 * snapshot tools. It checks each node comparer's Equals alone, then CompareLeaves and
 * CompareContainers, and then the renaming of snapshot files to another id. CompareLeaves and
 * CompareContainers rewrite the second tree in place into a diff. The fragments use the snapshot
 * XML's attributes (size, md, type, cs, case) and those the diff adds (si, incl and copies
 * suffixed 1), so each test also pins the format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Comparers;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// The rules by which two snapshots are compared.
    /// </summary>
    public class ComparerTests
    {
        [Fact]
        public void FileNodeComparer_ComparesSizeAndModificationTime()
        {
            var comparer = new FileNodeComparer();
            // md is laid out as ssMake writes it, ssmmHHddMMyyyy, so the variants below differ in
            // single fields.
            var file = XElement.Parse("<file id='a' size='4' md='00301215062026'/>");

            Assert.True(comparer.Equals(file, XElement.Parse("<file id='a' size='4' md='00301215062026'/>")));
            Assert.False(comparer.Equals(file, XElement.Parse("<file id='a' size='5' md='00301215062026'/>")));
            // Only the seconds field differs, 00 against 01, and that already counts as a change.
            Assert.False(comparer.Equals(file, XElement.Parse("<file id='a' size='4' md='01301215062026'/>")));
            // When one side has no md, the files are equal if their sizes match.
            Assert.True(comparer.Equals(file, XElement.Parse("<file id='a' size='4'/>")));
            // Only the hour field differs, 08 against 20.
            Assert.False(comparer.Equals(XElement.Parse("<file id='a' size='4' md='00300815062026'/>"), XElement.Parse("<file id='a' size='4' md='00302015062026'/>")));
        }

        [Fact]
        public void RegistryNodeComparer_ComparesTypeAndData()
        {
            var comparer = new RegistryNodeComparer();
            var value = XElement.Parse("<value id='v' type='1'>data</value>");

            Assert.True(comparer.Equals(value, XElement.Parse("<value id='v' type='1'>data</value>")));
            // The same data under type 1 and type 2 counts as a change.
            Assert.False(comparer.Equals(value, XElement.Parse("<value id='v' type='2'>data</value>")));
            Assert.False(comparer.Equals(value, XElement.Parse("<value id='v' type='1'>other</value>")));
            // When cs is on both sides, it decides. Equal cs makes the values equal despite types
            // 1 and 2, and differing cs makes them unequal even with the same type.
            Assert.True(comparer.Equals(XElement.Parse("<value id='v' type='1' cs='01'/>"), XElement.Parse("<value id='v' type='2' cs='01'/>")));
            Assert.False(comparer.Equals(XElement.Parse("<value id='v' type='3' cs='01'/>"), XElement.Parse("<value id='v' type='3' cs='02'/>")));
        }

        [Fact]
        public void EnvVarNodeComparer_ComparesTheFirstCase()
        {
            var comparer = new EnvVarNodeComparer();
            var variable = XElement.Parse("<var id='v'><case>a;b</case><case>x</case></var>");

            // Only the first case counts, and spaces around it are ignored: ' a;b ' equals 'a;b',
            // and x against y in the second case is never looked at.
            Assert.True(comparer.Equals(variable, XElement.Parse("<var id='v'><case> a;b </case><case>y</case></var>")));
            Assert.False(comparer.Equals(variable, XElement.Parse("<var id='v'><case>a;b;c</case></var>")));
        }

        [Fact]
        public void ServiceNodeComparer_ComparesTypePathStartModeAndAccount()
        {
            var comparer = new ServiceNodeComparer();
            var service = XElement.Parse("<service id='s' type='Own' pathName='p' startMode='Auto' startName='LocalSystem' description='x'/>");

            // Only description differs, x against y, and the services stay equal.
            Assert.True(comparer.Equals(service, XElement.Parse("<service id='s' type='Own' pathName='p' startMode='Auto' startName='LocalSystem' description='y'/>")));
            Assert.False(comparer.Equals(service, XElement.Parse("<service id='s' type='Own' pathName='q' startMode='Auto' startName='LocalSystem'/>")));
            Assert.False(comparer.Equals(service, XElement.Parse("<service id='s' type='Own' pathName='p' startMode='Manual' startName='LocalSystem'/>")));
            // A startName missing on one side counts as a difference.
            Assert.False(comparer.Equals(service, XElement.Parse("<service id='s' type='Own' pathName='p' startMode='Auto'/>")));
        }

        [Fact]
        public void ExclusionListComparer_HashesEqualPathsAlike()
        {
            // Built with drive C:, the comparer is expected to hash Temp\ as C:\Temp, with case
            // and the trailing backslash ignored, so C:\TEMP is found.
            var folders = new HashSet<string>(new[] { @"Temp\", @"C:\Windows" }, new ExclusionListComparer("C:"));

            Assert.Contains(@"C:\TEMP", folders);
        }

        [Fact]
        public void CompareLeavesAndContainers_KeepOnlyTheDifferences()
        {
            var first = XElement.Parse(@"<localdrives>
  <dir path='C:' id='c:'>
    <file name='same' id='same' size='1' md='00000101012020'/>
    <file name='changed' id='changed' size='1' md='00000101012020' cp='old-copy'/>
    <file name='gone' id='gone' size='1' md='00000101012020'/>
    <dir path='Unchanged' id='unchanged'><file name='x' id='x' size='1'/></dir>
    <dir path='Removed' id='removed'><file name='y' id='y' size='1'/></dir>
  </dir>
</localdrives>");
            var second = XElement.Parse(@"<localdrives>
  <dir path='C:' id='c:'>
    <file name='same' id='same' size='1' md='00000101012020'/>
    <file name='changed' id='changed' size='2' md='00000101012020' cp='C:\changed'/>
    <file name='new' id='new' size='1'/>
    <dir path='Unchanged' id='unchanged'><file name='x' id='x' size='1'/></dir>
  </dir>
</localdrives>");
            // Gives second a parent element. The results are read from second itself, which the
            // comparison rewrites in place.
            var root = new XElement("snapshot", second);

            // The callback compares the file leaves of a pair of dir containers with
            // FileNodeComparer.
            SnapshotComparer.CompareContainers(first, second, "dir", (x, y) => SnapshotComparer.CompareLeaves(x, y, "file", new FileNodeComparer()));

            var files = second.Descendants("file").ToDictionary(f => (string)f.Attribute("id"));
            // A file unchanged between the trees is removed from the result.
            Assert.False(files.ContainsKey("same"));
            // A file found only in the second tree gets incl 1 and no si.
            Assert.Equal("1", (string)files["new"].Attribute("incl"));
            Assert.Null(files["new"].Attribute("si"));
            // A changed file gets si 3, and the first tree's size and cp are copied as size1 and
            // cp1, here 1 and old-copy.
            Assert.Equal("3", (string)files["changed"].Attribute("si"));
            Assert.Equal("1", (string)files["changed"].Attribute("size1"));
            Assert.Equal("old-copy", (string)files["changed"].Attribute("cp1"));
            // A file found only in the first tree is carried into the second with incl 1.
            Assert.Equal("1", (string)files["gone"].Attribute("incl"));
            // A dir whose contents match is dropped.
            Assert.DoesNotContain(second.Descendants("dir"), d => (string)d.Attribute("id") == "unchanged");
            // The dir found only in the first tree appears in the result without its file y.
            var removed = second.Descendants("dir").Single(d => (string)d.Attribute("id") == "removed");
            Assert.False(removed.HasElements);
            // The drive dir holding changes is marked si 3.
            Assert.Equal("3", (string)second.Element("dir").Attribute("si"));
        }

        [Fact]
        public void CompareLeaves_ChangedServiceAndRegistryValueKeepTheirOldValues()
        {
            var services = XElement.Parse("<services><service id='s' pathName='old.exe' startMode='Auto' startName='LocalSystem'/></services>");
            var newServices = XElement.Parse("<services><service id='s' pathName='new.exe' startMode='Auto' startName='LocalSystem'/></services>");
            // The old value has an enc attribute; the assertions below expect its text and enc
            // carried over unchanged.
            var key = XElement.Parse("<key id='k'><value id='v' type='1' enc='1'>b2xk</value></key>");
            var newKey = XElement.Parse("<key id='k'><value id='v' type='1'>new</value></key>");

            SnapshotComparer.CompareLeaves(services, newServices, "service", new ServiceNodeComparer());
            SnapshotComparer.CompareLeaves(key, newKey, "value", new RegistryNodeComparer());

            // The old path is kept as PathName1, capitalised unlike the source attribute pathName.
            Assert.Equal("old.exe", (string)newServices.Element("service").Attribute("PathName1"));
            Assert.Equal("3", (string)newServices.Element("service").Attribute("si"));
            // origin holds the first tree's text and enc of a changed registry value.
            var origin = newKey.Element("value").Element("origin");
            Assert.Equal("b2xk", origin.Value);
            Assert.Equal("1", (string)origin.Attribute("enc"));
        }

        [Fact]
        public void CompareLeaves_VariableValueAppendedToGivesTheAddedPart()
        {
            // path grows from A;B to A;B;C, and the variable gone exists only in the first tree.
            var first = XElement.Parse("<machine><var id='path'><case>A;B</case></var><var id='gone'><case>x</case></var></machine>");
            var second = XElement.Parse("<machine><var id='path'><case>A;B;C</case></var></machine>");

            SnapshotComparer.CompareLeaves(first, second, "var", new EnvVarNodeComparer());

            var path = second.Elements("var").Single(v => (string)v.Attribute("id") == "path");
            // si 4 marks an appended value. The extra case holds only the added part after [~],
            // here [~];C, and the exact string also fixes the attribute and CDATA form.
            Assert.Equal("4", (string)path.Attribute("si"));
            Assert.Equal("<case si=\"4\"><![CDATA[[~];C]]></case>", path.Elements("case").Single(c => (string)c.Attribute("si") == "4").ToString());
            var gone = second.Elements("var").Single(v => (string)v.Attribute("id") == "gone");
            // The case of a variable found only in the first tree is marked si 1.
            Assert.Equal("1", (string)gone.Element("case").Attribute("si"));
        }

        [Fact]
        public void ActualizeSnapshotFileNames_BringsTheNamesToTheSnapshotId()
        {
            // A new folder under the temp path keeps separate runs apart.
            var folder = Path.Combine(Path.GetTempPath(), "actualize_" + Guid.NewGuid().ToString("N"));
            // The subfolder checks that folders are left in place.
            Directory.CreateDirectory(Path.Combine(folder, "txt_files"));
            File.WriteAllText(Path.Combine(folder, "snapshot2.xml"), "x");
            File.WriteAllText(Path.Combine(folder, "ssMake_snapshot2.snap"), "x");
            File.WriteAllText(Path.Combine(folder, "app2_snapshot2.log"), "x");
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "x");

            // For id 1, every name carrying snapshot2 is expected to turn into snapshot1 while
            // app2 and readme.txt stay as they are: app2_snapshot2.log becomes app2_snapshot1.log.
            SnapshotComparer.ActualizeSnapshotFileNames(folder, 1);

            // Ordinal sorting makes the check independent of listing order and culture.
            Assert.Equal(new[] { "app2_snapshot1.log", "readme.txt", "snapshot1.xml", "ssMake_snapshot1.snap" },
                         Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(Directory.Exists(Path.Combine(folder, "txt_files")));
            Directory.Delete(folder, true);
        }
    }
}
