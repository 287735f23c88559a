/*
 * Creates real and fake shortcuts, ini files and text files in a temporary folder and wraps each
 * one in a file element shaped like a diff entry. ShortcutParser or MsiShortcutTool is then run on
 * them, and the tests check the attributes and child elements written back. xunit makes a new
 * instance for each test, so the constructor and Dispose give every test its own folder and remove
 * it afterwards. Old copies named by cp1 live in txt_files, the folder the ini and appended-file
 * parsers receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.ShortcutTool;
using BusinessLayer.Snapshots.Snapshots.Parsing;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Shortcuts, ini files and appended files in a diff.
    /// </summary>
    public class ShortcutParserTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "shortcuttest_" + Guid.NewGuid().ToString("N"));

        public ShortcutParserTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "txt_files"));
        }

        public void Dispose()
        {
            // The delete is recursive, so the diff_icons folder the shortcut parser creates is
            // removed too.
            Directory.Delete(root, true);
        }

        private string Write(string name, string text)
        {
            var path = Path.Combine(root, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// id is the lowercased file name and cp the full path of the current file; tests add cp1,
        /// size and size1 for files they compare against an old copy.
        /// </summary>
        private static XElement FileElement(string path, string type, string si)
        {
            return new XElement("file", new XAttribute("name", Path.GetFileName(path)), new XAttribute("id", Path.GetFileName(path).ToLower()),
                                new XAttribute("si", si), new XAttribute("type", type), new XAttribute("cp", path));
        }

        private string Shortcut(string name, ShortcutFile shortcut)
        {
            var path = Path.Combine(root, name);
            shortcut.Save(path);
            return path;
        }

        [Fact]
        public void ParseShortcuts_DescribesLocalShortcutsAndExcludesTheOthers()
        {
            var icon = Write("app.ico", "icon");
            // A full local shortcut: HotKey 0x0641 is read back as decimal 1601, and the icon
            // location is a real file, which the asserts expect to be copied.
            var app = FileElement(Shortcut("App.lnk", new ShortcutFile
            {
                Target = @"C:\Program Files\App\app.exe", Arguments = "/run \"C:\\My Files\\doc.txt\"", WorkingDir = @"C:\Program Files\App",
                IconLocation = icon, HotKey = 0x0641, Description = "Starts the app"
            }), "lnk", "2");
            // A share path makes the shortcut non-local, and the asserts expect it both unparsed
            // and not included.
            var share = FileElement(Shortcut("Share.lnk", new ShortcutFile { Share = @"\\server\share\tool.exe" }), "lnk", "2");
            var desktop = FileElement(Shortcut("Desktop.lnk", new ShortcutFile { Target = @"C:\App\other.exe" }), "lnk", "2");
            // This target is unins000.exe, and with Uninstall exclusion on the asserts expect it
            // not included.
            var uninstall = FileElement(Shortcut("Remove.lnk", new ShortcutFile { Target = @"C:\App\unins000.exe" }), "lnk", "2");
            var options = new ShortcutExclusionOptions();
            options.SetShortcutExclusion(ShortcutLocation.Desktop, true);
            options.SetShortcutExclusion(ShortcutLocation.QuickLaunch, false);
            options.SetShortcutExclusion(ShortcutLocation.Uninstall, true);
            // This pattern matches the Desktop.lnk path, which the asserts expect to end up not
            // included.
            options.AddShortcutRegExp(ShortcutLocation.Desktop, ActionType.Exclude, new Regex("Desktop"));

            // Icons are copied next to the diff file: with diff.xml under root they land in
            // root/diff_icons, and icon_extracted holds that relative path.
            ShortcutParser.ParseShortcuts(new[] { app, share, desktop, uninstall }, options, root, Path.Combine(root, "diff.xml"));

            Assert.Equal("1", (string)app.Attribute("parsed"));
            Assert.Equal("1", (string)app.Attribute("incl"));
            var shortcut = app.Element("shortcut");
            Assert.Equal(@"C:\Program Files\App\app.exe", (string)shortcut.Attribute("target"));
            Assert.Equal(@"C:\Program Files\App", (string)shortcut.Attribute("work_dir"));
            Assert.Equal("Starts the app", (string)shortcut.Attribute("descr"));
            Assert.Equal("1601", (string)shortcut.Attribute("hot_key"));
            // IconIndex was left at 0, so ,0 is appended to the icon path.
            Assert.Equal(icon + ",0", (string)shortcut.Attribute("icon_path"));
            Assert.Equal("diff_icons\\app.ico", (string)shortcut.Attribute("icon_extracted"));
            Assert.True(File.Exists(Path.Combine(root, "diff_icons", "app.ico")));
            var arguments = shortcut.Elements("argument").ToList();
            // The quoted argument keeps its inner space, loses its quotes in value and is marked
            // with quotes 1.
            Assert.Equal(new[] { "/run", @"C:\My Files\doc.txt" }, arguments.Select(a => (string)a.Attribute("value")));
            Assert.Equal(new[] { "0", "1" }, arguments.Select(a => (string)a.Attribute("quotes")));
            Assert.Equal("0", (string)share.Attribute("incl"));
            Assert.Equal("0", (string)share.Attribute("parsed"));
            Assert.Equal("0", (string)desktop.Attribute("incl"));
            Assert.Equal("0", (string)uninstall.Attribute("incl"));
        }

        [Fact]
        public void MsiShortcutTool_ReadsTheFieldsAndRefusesOtherFiles()
        {
            // IconIndex 3 shows up as the ,3 suffix and ShowCommand 7 as WindowStyle 7; HotKey 0
            // reads back as an empty string.
            var link = Shortcut("Tool.lnk", new ShortcutFile { Target = @"C:\Tool\tool.exe", IconLocation = @"C:\Tool\tool.dll", IconIndex = 3, ShowCommand = 7 });
            var notLink = Write("fake.lnk", "not really a link");

            // A text file named .lnk and a missing path are refused without throwing. Results come
            // back one per input path, in order, each keeping its ShortcutPath.
            var result = new MsiShortcutTool().ParseShortcuts(new List<string> { link, notLink, Path.Combine(root, "missing.lnk") }, root, root);

            Assert.True(result[0].IsParsed);
            Assert.True(result[0].IsLocal);
            Assert.Equal(@"C:\Tool\tool.exe", result[0].Target);
            Assert.Equal(@"C:\Tool\tool.dll,3", result[0].IconPath);
            Assert.Equal("7", result[0].WindowStyle);
            Assert.Equal(string.Empty, result[0].HotKey);
            Assert.Equal(string.Empty, result[0].ExtractedIconPath);
            Assert.False(result[0].IsAdvertized);
            Assert.False(result[1].IsParsed);
            Assert.False(result[2].IsParsed);
            Assert.Equal(notLink, result[1].ShortcutPath);
        }

        [Fact]
        public void ParseIniFile_ListsInsertedUpdatedAndDeletedKeys()
        {
            // In the old copy, main has key and old and a legacy section has x. The new file
            // changes key, adds new, drops old and the whole legacy section, and adds an extra
            // section.
            Write(Path.Combine("txt_files", "old-copy"), "; settings\n[main]\nkey=value\nold=gone\n[legacy]\nx=1\n");
            var changed = FileElement(Write("app.ini", "[main]\nkey=changed\nnew=1\n[extra]\nmore=yes\n"), "ini", "3");
            // cp1 names the old copy relative to the folder passed to ParseIniFile.
            changed.SetAttributeValue("cp1", "old-copy");
            // With no cp1 and si 2 the file is treated as new, so every key is an insert.
            var added = FileElement(Write("new.ini", "[only]\na=1\nb=2\n"), "ini", "2");

            ShortcutParser.ParseIniFile(changed, Path.Combine(root, "txt_files"));
            ShortcutParser.ParseIniFile(added, Path.Combine(root, "txt_files"));

            Assert.Equal("1", (string)changed.Attribute("parsed"));
            var keys = changed.Element("iniFile").Descendants("key").ToDictionary(k => (string)k.Attribute("name"));
            // An updated key keeps its old value in value1; keys of a removed section count as
            // deletes and keys of a new section as inserts.
            Assert.Equal("upd", (string)keys["key"].Attribute("act"));
            Assert.Equal("value", (string)keys["key"].Attribute("value1"));
            Assert.Equal("ins", (string)keys["new"].Attribute("act"));
            Assert.Equal("del", (string)keys["old"].Attribute("act"));
            Assert.Equal("del", (string)keys["x"].Attribute("act"));
            Assert.Equal("ins", (string)keys["more"].Attribute("act"));
            Assert.Equal("1", (string)added.Attribute("parsed"));
            Assert.All(added.Element("iniFile").Descendants("key"), k => Assert.Equal("ins", (string)k.Attribute("act")));
        }

        [Fact]
        public void ParseAppendedFile_GivesTheTextAddedAtTheEnd()
        {
            // size and size1 are the byte lengths of the new and old text: first line\n is 11
            // bytes and the grown file is 23.
            Write(Path.Combine("txt_files", "log-copy"), "first line\n");
            var grown = FileElement(Write("setup.log", "first line\nsecond line\n"), "app", "3");
            grown.SetAttributeValue("cp1", "log-copy");
            grown.SetAttributeValue("size", "23");
            grown.SetAttributeValue("size1", "11");
            Write(Path.Combine("txt_files", "notes-copy"), "some notes that were longer\n");
            // This file is shorter than its old copy, 12 bytes against 28, and the asserts expect
            // it unparsed with no appended element.
            var shrunk = FileElement(Write("notes.txt", "other notes\n"), "app", "3");
            shrunk.SetAttributeValue("cp1", "notes-copy");
            shrunk.SetAttributeValue("size", "12");
            shrunk.SetAttributeValue("size1", "28");
            Write(Path.Combine("txt_files", "empty-copy"), "");
            // An empty old copy with size1 0 gives the whole new text as the appended part.
            var filled = FileElement(Write("empty.log", "added\n"), "app", "3");
            filled.SetAttributeValue("cp1", "empty-copy");
            filled.SetAttributeValue("size", "6");
            filled.SetAttributeValue("size1", "0");

            ShortcutParser.ParseAppendedFile(grown, Path.Combine(root, "txt_files"));
            ShortcutParser.ParseAppendedFile(shrunk, Path.Combine(root, "txt_files"));
            ShortcutParser.ParseAppendedFile(filled, Path.Combine(root, "txt_files"));

            Assert.Equal("2", (string)grown.Attribute("app"));
            // The appended file is marked app 2 and its si moves from 3 to 4; the text after the
            // old 11 bytes, second line\n, is stored as CDATA.
            Assert.Equal("4", (string)grown.Attribute("si"));
            Assert.Equal("1", (string)grown.Attribute("parsed"));
            Assert.Equal("second line\n", ((XCData)grown.Element("appended").FirstNode).Value);
            Assert.Equal("added\n", ((XCData)filled.Element("appended").FirstNode).Value);
            Assert.Equal("0", (string)shrunk.Attribute("parsed"));
            Assert.Null(shrunk.Element("appended"));
        }
    
        [Fact]
        public void ParseShortcutArguments_SplitsOnSpacesOutsideQuotes()
        {
            // The double space yields no empty token, quoted tokens keep their outer quotes, and
            // each doubled quote inside a quoted token becomes a single one.
            Assert.Equal(new[] { "/a", "\"b c\"", "\"say \"hi\"\"" }, ShortcutParser.ParseShortcutArguments("/a  \"b c\" \"say \"\"hi\"\"\""));
        }

        [Fact]
        public void ParseMultistringAppended_GivesTheAddedStrings()
        {
            // Multistring values are joined by [~] and carry their old value in origin: end adds c
            // after a[~]b, start adds c before it, and other replaces a with x.
            var diff = XDocument.Parse(@"<diff><registry>
  <value id='end' type='7' si='3'>a[~]b[~]c<origin>a[~]b</origin></value>
  <value id='start' type='7' si='3'>c[~]a[~]b<origin>a[~]b</origin></value>
  <value id='other' type='7' si='3'>x<origin>a</origin></value>
</registry></diff>");

            ShortcutParser.ParseMultistringAppended(diff);

            var values = diff.Descendants("value").ToDictionary(v => (string)v.Attribute("id"));
            Assert.Equal("2", (string)values["end"].Attribute("app"));
            Assert.Equal("4", (string)values["end"].Attribute("si"));
            // Growth at the end gives app 2, si 4 and the added part with its leading separator;
            // growth at the start gives app 1; a value that is not an extension gets no app
            // attribute.
            Assert.Equal("[~]c", values["end"].Element("appended").Value);
            Assert.Equal("1", (string)values["start"].Attribute("app"));
            Assert.Null(values["other"].Attribute("app"));
        }
    }
}
