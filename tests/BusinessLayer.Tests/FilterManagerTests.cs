/*
 * Runs FilterManager over a fixed diff that has one section per resource kind, then reads back the
 * incl attribute each element gets: "0" for excluded, "1" for included. Filter parses a fresh copy
 * per call and puts base64 of a UTF-16 phrase where ENCODED stands, so the enc='1' registry value
 * carries encoded data. Rules come from an exclusion list file or from ExclusionList.Add. Other
 * tests call the static EnvironmentVariableParsing and ExpresionTest directly and check how
 * Pattern resolves {parent}.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Filtering a diff by exclusion lists.
    /// </summary>
    public class FilterManagerTests
    {
        /// <summary>
        /// Each element has an id, mostly the lower-case form of its name, and Incl finds elements
        /// by either. Folder paths are built from nested dir path attributes, so Temp sits under C:
        /// as C:\Temp. Blob is the only enc='1' value, and its origin child is encoded too.
        /// </summary>
        private const string Diff = @"<diff>
  <localdrives>
    <dir path='C:' id='c:'>
      <dir path='Temp' id='temp'>
        <file name='junk.tmp' id='junk.tmp'/>
        <dir path='Logs' id='logs'><file name='a.log' id='a.log'/></dir>
      </dir>
      <dir path='App' id='app'>
        <file name='app.exe' id='app.exe'/>
        <file name='keep.cfg' id='keep.cfg'/>
      </dir>
      <file name='setup.log' id='setup.log'/>
      <file name='readme.txt' id='readme.txt'/>
    </dir>
  </localdrives>
  <registry>
    <key path='HKEY_CURRENT_USER' id='hkey_current_user'>
      <key path='Volatile' id='volatile'><value name='a' id='a' type='1'>x</value></key>
      <key path='Software' id='software'>
        <value name='MRUList' id='mrulist' type='1'>abc</value>
        <value name='Path' id='path' type='1'>C:\Temp\cache</value>
        <value name='Blob' id='blob' type='1' enc='1' si='3'>ENCODED<origin enc='1'>ENCODED</origin></value>
        <value name='Kept' id='kept' type='1'>C:\App</value>
      </key>
    </key>
  </registry>
  <services><service name='Spooler' id='spooler'/><service name='AppSvc' id='appsvc'/></services>
  <printers><printer name='PDF Writer' id='pdf writer'/><printer name='Office' id='office'/></printers>
  <env_vars>
    <machine>
      <var name='TEMP' id='machine.temp'><case>C:\Temp</case></var>
      <var name='APP_HOME' id='machine.app_home'><case>C:\App</case></var>
      <var name='LOGDIR' id='machine.logdir'><case>D:\Logs\App</case></var>
    </machine>
  </env_vars>
  <networkConnectionsAndAdapters>
    <netConnection name='\\server\share' id='\\server\share'/>
    <netAdapter name='Ethernet' id='ethernet'/>
  </networkConnectionsAndAdapters>
</diff>";

        private static string Incl(XDocument diff, string element, string idOrName)
        {
            // Single throws if no element, or more than one, of that kind has the given id or
            // name. Returns null when the filter set no incl.
            var found = diff.Descendants(element).Single(e => (string)e.Attribute("id") == idOrName || (string)e.Attribute("name") == idOrName);
            return (string)found.Attribute("incl");
        }

        private static XDocument Filter(ExclusionList list)
        {
            // A new document per call keeps one test's incl marks out of another. Both ENCODED
            // spots get the same base64 text.
            var diff = XDocument.Parse(Diff.Replace("ENCODED", Convert.ToBase64String(Encoding.Unicode.GetBytes("secret token!"))));
            new FilterManager(list).Filter(diff);
            return diff;
        }

        [Fact]
        public void Filter_ExclusionListFile_MarksEverySection()
        {
            // The list file gets a unique temp name and is deleted as soon as AddFile has read it,
            // so the rules must be held in the ExclusionList from then on.
            var listFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(listFile, @"<exclusions>
  <item resource='directory' action='Exclusion' location='^C:\\Temp$' name='' value=''/>
  <item resource='file' action='Exclusion' location='' name='\.log$' value=''/>
  <item resource='registry' action='Exclusion' location='^HKEY_CURRENT_USER\\Volatile$' name='' value=''/>
  <item resource='registry' action='Exclusion' location='' name='^MRUList$' value=''/>
  <item resource='service' action='Exclusion' location='' name='^Spooler$' value=''/>
  <item resource='variable' action='Exclusion' location='' name='^TEMP$' value=''/>
  <item resource='printer' action='Exclusion' location='' name='^PDF' value=''/>
  <item resource='networkconnection' action='Exclusion' location='' name='server' value=''/>
</exclusions>");
            var list = new ExclusionList();
            list.AddFile(listFile);
            File.Delete(listFile);

            var diff = Filter(list);

            // Only elements a rule hits drop to 0; readme.txt, the Path value, AppSvc, Office and
            // APP_HOME stay 1. The networkconnection rule 'server' hits \\server\share but not the
            // netAdapter, which stays 1.
            Assert.Equal("0", Incl(diff, "dir", "temp"));
            Assert.Equal("0", Incl(diff, "file", "setup.log"));
            Assert.Equal("1", Incl(diff, "file", "readme.txt"));
            Assert.Equal("0", Incl(diff, "key", "volatile"));
            Assert.Equal("0", Incl(diff, "value", "mrulist"));
            Assert.Equal("1", Incl(diff, "value", "path"));
            Assert.Equal("0", Incl(diff, "service", "spooler"));
            Assert.Equal("1", Incl(diff, "service", "appsvc"));
            Assert.Equal("0", Incl(diff, "printer", "pdf writer"));
            Assert.Equal("1", Incl(diff, "printer", "office"));
            Assert.Equal("0", Incl(diff, "var", "machine.temp"));
            Assert.Equal("1", Incl(diff, "var", "machine.app_home"));
            Assert.Equal("0", Incl(diff, "netConnection", @"\\server\share"));
            Assert.Equal("1", Incl(diff, "netAdapter", "ethernet"));
        }

        [Fact]
        public void Filter_ExcludedFolderWithIncludedFile_KeepsTheFileAndItsFolder()
        {
            var list = new ExclusionList();
            // The directory rule excludes both App and Temp, while the inclusion rule brings
            // keep.cfg back under C:\App. Its folder app is then marked 1 too, so the kept file
            // still has a path, while app.exe and everything in Temp stay 0. The root c: matches
            // neither rule and stays 1.
            list.Add("directory", ExlusionListItemType.Exclusion, @"^C:\\(App|Temp)$", "", "");
            list.Add("file", ExlusionListItemType.Inclusion, @"^C:\\App$", @"^keep\.cfg$", "");

            var diff = Filter(list);

            Assert.Equal("1", Incl(diff, "dir", "app"));
            Assert.Equal("1", Incl(diff, "file", "keep.cfg"));
            Assert.Equal("0", Incl(diff, "file", "app.exe"));
            Assert.Equal("0", Incl(diff, "dir", "temp"));
            Assert.Equal("0", Incl(diff, "dir", "logs"));
            Assert.Equal("0", Incl(diff, "file", "a.log"));
            Assert.Equal("1", Incl(diff, "dir", "c:"));
        }

        [Fact]
        public void Filter_ExcludedFolderWithoutInclusionRules_ExcludesEverythingUnderIt()
        {
            var list = new ExclusionList();
            // A folder exclusion carries down to every file and subfolder under it, such as a.log
            // in Logs, which no rule names. Files outside it such as app.exe stay 1.
            list.Add("directory", ExlusionListItemType.Exclusion, @"^C:\\Temp$", "", "");

            var diff = Filter(list);

            Assert.Equal("0", Incl(diff, "dir", "temp"));
            Assert.Equal("0", Incl(diff, "file", "junk.tmp"));
            Assert.Equal("0", Incl(diff, "file", "a.log"));
            Assert.Equal("1", Incl(diff, "file", "app.exe"));
        }

        [Fact]
        public void Filter_NoRules_IncludesEverything()
        {
            // With an empty list every element gets incl="1". Origin children under registry
            // values are left out of the check.
            var diff = Filter(new ExclusionList());

            Assert.All(diff.Root.Element("localdrives").Descendants(), e => Assert.Equal("1", (string)e.Attribute("incl")));
            Assert.All(diff.Root.Element("registry").Descendants().Where(e => e.Name != "origin"), e => Assert.Equal("1", (string)e.Attribute("incl")));
            Assert.Equal("1", Incl(diff, "service", "spooler"));
        }

        [Fact]
        public void Filter_RegistryValueData_MatchesPlainAndEncodedData()
        {
            var list = new ExclusionList();
            // The first rule pairs a key location with a data regex, catching Path (C:\Temp\cache)
            // but not Kept (C:\App). The second has only a data regex and catches the encoded
            // Blob. Excluding values leaves their key software at 1.
            list.Add("registry", ExlusionListItemType.Exclusion, @"^HKEY_CURRENT_USER\\Software$", "", @"^C:\\Temp");
            list.Add("registry", ExlusionListItemType.Exclusion, "", "", "secret");

            var diff = Filter(list);

            Assert.Equal("0", Incl(diff, "value", "path"));
            Assert.Equal("0", Incl(diff, "value", "blob"));
            Assert.Equal("1", Incl(diff, "value", "kept"));
            Assert.Equal("1", Incl(diff, "key", "software"));
        }

        [Fact]
        public void Filter_VariableValue_MatchesAnyCase()
        {
            var list = new ExclusionList();
            // The value regex is tested against the var's case text. D:\Logs\App contains \Logs\,
            // while C:\Temp does not.
            list.Add("variable", ExlusionListItemType.Exclusion, "", "", @"\\Logs\\");

            var diff = Filter(list);

            Assert.Equal("0", Incl(diff, "var", "machine.logdir"));
            Assert.Equal("1", Incl(diff, "var", "machine.temp"));
        }

        [Fact]
        public void Filter_RuleThatCannotBeResolved_IsIgnored()
        {
            // Setting the variable to null removes it, so %FILTER_TEST_UNSET% cannot expand, and
            // [$NoSuchFolder] names no known folder. Neither rule takes effect, and every element
            // stays 1.
            Environment.SetEnvironmentVariable("FILTER_TEST_UNSET", null);
            var list = new ExclusionList();
            list.Add("registry", ExlusionListItemType.Exclusion, "%FILTER_TEST_UNSET%(", "", "");
            list.Add("directory", ExlusionListItemType.Exclusion, "[$NoSuchFolder]", "", "");

            var diff = Filter(list);

            Assert.All(diff.Root.Element("registry").Descendants().Where(e => e.Name != "origin"), e => Assert.Equal("1", (string)e.Attribute("incl")));
            Assert.Equal("1", Incl(diff, "dir", "temp"));
        }

        [Fact]
        public void EnvironmentVariableParsing_ExpandsVariablesPlaceholdersAndMsiFolders()
        {
            // Worked example: %FILTER_TEST_HOME% expands to C:\Users\me, which is regex-escaped to
            // C:\\Users\\me before the already escaped \\Data is joined on. ^log.{ext} becomes
            // ^log\.[A-Za-z0-9_]+$. An unmatched %, an unknown [$...] folder and null all give an
            // empty string.
            Environment.SetEnvironmentVariable("FILTER_TEST_HOME", @"C:\Users\me");

            Assert.Equal(@"C:\\Users\\me\\Data", FilterManager.EnvironmentVariableParsing(@"%FILTER_TEST_HOME%\\Data"));
            Assert.Equal(@"^log\.[A-Za-z0-9_]+$", FilterManager.EnvironmentVariableParsing("^log.{ext}"));
            Assert.Matches(FilterManager.EnvironmentVariableParsing("^{guid}$"), "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}");
            Assert.Matches(FilterManager.EnvironmentVariableParsing("{progid}$"), "Excel.Sheet8");
            Assert.Matches(FilterManager.EnvironmentVariableParsing(@"^[$WindowsFolder]\\Temp$"), @"C:\Windows\Temp");
            Assert.Equal(string.Empty, FilterManager.EnvironmentVariableParsing("100%"));
            Assert.Equal(string.Empty, FilterManager.EnvironmentVariableParsing(@"[$NoSuchFolder]\\App"));
            Assert.Equal(string.Empty, FilterManager.EnvironmentVariableParsing(null));
        }

        [Fact]
        public void ExpresionTest_LocationAndNameWithParent()
        {
            bool isMatch = false;

            // The return value says whether the patterns could be used, and isMatch says whether
            // they hit. Matching ignores case, since ^c:\\app hits C:\App\bin. {parent} stands for
            // the folder above the last one (App for C:\App\bin, My App (x86) for C:\My App
            // (x86)\bin), taken literally so its parentheses form no group. A location that misses
            // still returns true with isMatch false. The invalid regex "(" returns false.
            Assert.True(FilterManager.ExpresionTest(true, @"^c:\\app", @"C:\App\bin", true, "^{parent}.exe$", "app.exe", ref isMatch));
            Assert.True(isMatch);
            Assert.True(FilterManager.ExpresionTest(true, @"^c:\\app", @"C:\Other\bin", false, "", "", ref isMatch));
            Assert.False(isMatch);
            Assert.True(FilterManager.ExpresionTest(false, "", @"C:\My App (x86)\bin", true, "^{parent}$", "My App (x86)", ref isMatch));
            Assert.True(isMatch);
            Assert.True(FilterManager.ExpresionTest(false, "", "", true, @"\.log$", "setup.log", ref isMatch));
            Assert.True(isMatch);
            Assert.False(FilterManager.ExpresionTest(true, "(", "x", false, "", "", ref isMatch));
        }

        [Fact]
        public void Pattern_ResolvesEachParentLiterally()
        {
            // ResolveParentRef can be called again on the same Pattern. The second call matches
            // C:\Temp, so the {parent} template survives the first resolution instead of being
            // replaced by it.
            var name = new ExclusionListFilterItem.Pattern("^{parent}$", RegexOptions.IgnoreCase);

            name.ResolveParentRef(@"C:\My App (x86)");
            Assert.True(name.IsMatch(@"C:\My App (x86)"));
            name.ResolveParentRef(@"C:\Temp");
            Assert.True(name.IsMatch(@"C:\Temp"));
        }
    }
}
