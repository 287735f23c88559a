/*
 * Post-processes an XML snapshot diff in place, attaching detail to changed items. Multi-string
 * registry values and appended text files are checked for whether the new content keeps the old
 * content. When it does, the extra text is stored in an appended child and app and si are updated.
 * Shortcut entries are resolved in one batch by MsiShortcutTool, with icons extracted into a
 * folder beside the diff file, and each parsed local shortcut gets a shortcut child holding its
 * target, icon and arguments. Ini files are handed to IniFileParser, and each handled element gets
 * a parsed attribute of 1 or 0.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.ExternalTools;
using BusinessLayer.Snapshots.ExternalTools.ShortcutTool;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using BusinessLayer.Utils;
using Microsoft.Win32;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using SysFileAccess = System.IO.FileAccess;
using SysFileShare = System.IO.FileShare;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;

namespace BusinessLayer.Snapshots.Snapshots.Parsing
{
    public class ShortcutParser
    {
        //Parse Miltistring appended
        public static void ParseMultistringAppended(XDocument diffFile)
        {
            // Only value elements of type 7 with si 3 and without cs="1" are examined, and of
            // those only ones with an origin child holding the old text. When the decoded new text
            // contains the old text, app becomes 2 if the new text starts with it and 1 otherwise,
            // and si becomes 4. The new text minus the old is added as an appended child,
            // Base64-encoded again if the new text was. For example, old "AB" and new "ABCD" give
            // app 2 and "CD", while new "XAB" gives app 1 and "X".
            var matchMultistringMod = from reg in diffFile.Root.Descendants("value")
                                      where ((reg.Attribute("type") != null) && (reg.Attribute("type").Value.CompareTo("7") == 0) &&
                                             (reg.Attribute("si") != null) && (reg.Attribute("si").Value.CompareTo("3") == 0) &&
                                             (reg.Attribute("cs") == null || reg.Attribute("cs").Value.CompareTo("1") != 0))
                                      select reg;
            foreach (XElement el in matchMultistringMod)
            {
                XElement originElement = el.Element("origin");
                if (originElement != null)
                {
                    // Old and new text are encoded independently, so each side is decoded by its
                    // own enc flag before comparing. The new text is the value's own, without the
                    // origin child.
                    bool enc1 = ((originElement.Attribute("enc") != null) &&
                       (originElement.Attribute("enc").Value.CompareTo("1") == 0));
                    bool enc2 = ((el.Attribute("enc") != null) &&
                      (el.Attribute("enc").Value.CompareTo("1") == 0));
                    var text1 = originElement.Value;
                    var text2 = string.Concat(el.Nodes().OfType<XText>().Select(text => text.Value));
                    if (enc1)
                    {
                        text1 = Encoding.Unicode.GetString(Convert.FromBase64String(text1));
                    }
                    if (enc2)
                    {
                        text2 = Encoding.Unicode.GetString(Convert.FromBase64String(text2));
                    }
                    // Empty old or new text, or new text that no longer contains the old, leaves
                    // the element unchanged.
                    if (!string.IsNullOrEmpty(text1) &&
                        !string.IsNullOrEmpty(text2) &&
                        text2.Contains(text1))
                    {
                        el.SetAttributeValue("app", text2.StartsWith(text1) ? 2 : 1);
                        el.SetAttributeValue("si", 4);
                        // Replace removes every occurrence of the old text, so old "A" and new
                        // "ABA" give "B".
                        string appendedText = text2.Replace(text1, string.Empty);
                        var appendedElement = new XElement("appended", enc2 ? Convert.ToBase64String(Encoding.Unicode.GetBytes(appendedText)) : appendedText);
                        el.Add(appendedElement);
                    }
                }
            }
        }

        //Parse Shortcuts
        public static void ParseShortcuts(IEnumerable<XElement> shortcuts, ShortcutExclusionOptions exclusionOptions, string snapshotsDirName, string diffFileName)
        {
            // The first pass keeps only lnk entries whose si is not 1, marks each parsed=0 until a
            // result proves otherwise, and collects their full paths so the tool is called once
            // for the whole batch.
            var targetPaths = new List<string>();
            foreach (var shortcut in shortcuts)
            {
                var shortcutType = shortcut.Attribute("type");
                var shortcutSi = shortcut.Attribute("si");
                if (shortcutType != null && shortcutType.Value.CompareTo("lnk") == 0 &&
                    shortcutSi != null && (shortcutSi.Value.CompareTo("1") != 0))
                {
                    shortcut.SetAttributeValue("parsed", 0);
                    string targetPath = string.Empty;
                    if (shortcut.Attribute("cp") != null)
                    {
                        targetPath = shortcut.Attribute("cp").Value;
                    }
                    else
                    {
                        // Without a cached cp, the path is rebuilt from the path attributes of the
                        // enclosing dir elements, outermost first with trailing backslashes
                        // trimmed, and then cached in cp. For example, dirs "C:\" and "Users\"
                        // with name "a.lnk" give "C:\Users\a.lnk".
                        targetPath = ZlpPathHelper.Combine(string.Join("\\", shortcut.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()),
                         shortcut.Attribute("name").Value);
                        shortcut.SetAttributeValue("cp", targetPath);
                    }
                    targetPaths.Add(targetPath);
                }
            }
            if (targetPaths.Count == 0)
                return;
            // Extracted icons go to a sibling folder named after the diff file, created if absent;
            // for example, "D:\s\diff.xml" uses "D:\s\diff_icons".
            var diffFolder = ZlpPathHelper.GetFileNameWithoutExtension(diffFileName) + "_icons";
            var diffDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(diffFileName);
            diffFolder = ZlpPathHelper.Combine(diffDir, diffFolder);
            if (!ZlpIOHelper.DirectoryExists(diffFolder))
                ZlpIOHelper.CreateDirectory(diffFolder);
            var shortcutDir = ZlpPathHelper.Combine(snapshotsDirName, "shortcuts");
            var msiTool = new MsiShortcutTool();
            // A null result from the tool leaves every shortcut at parsed=0.
            List<MsiShortcutTargetParseInfo> msiShortcuts = msiTool.ParseShortcuts(targetPaths, shortcutDir, diffFolder);
            if (msiShortcuts != null)
            {
                foreach (var shortcut in shortcuts)
                {
                    var shortcutPath = shortcut.Attribute("cp").Value;
                    // Results are matched to elements by cp after lower-casing both sides, so path
                    // case does not matter. Shortcuts without a parsed result keep parsed=0.
                    var shortcutInfo = msiShortcuts.Find(inf => (inf.ShortcutPath.ToLower().CompareTo(shortcutPath.ToLower()) == 0));
                    if (shortcutInfo != null && shortcutInfo.IsParsed)
                    {
                        if (shortcutInfo.IsLocal)
                        {
                            var targetArguments = shortcutInfo.Arguments.Trim();
                            List<string> args = ParseShortcutArguments(targetArguments);
                            var extractedIconPath = shortcutInfo.IconPath;
                            // An icon location with a comma keeps only the part before it, so
                            // "C:\app.exe,2" becomes "C:\app.exe". If the comma comes first, as in
                            // ",3", the target is prefixed to the whole value. Without a comma, an
                            // empty location falls back to the target and ",0" is appended.
                            if (extractedIconPath.Contains(","))
                            {
                                extractedIconPath = shortcutInfo.IconPath.Substring(0, shortcutInfo.IconPath.IndexOf(","));
                                if (string.IsNullOrEmpty(extractedIconPath))
                                {
                                    extractedIconPath = shortcutInfo.Target + shortcutInfo.IconPath;
                                }
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(extractedIconPath))
                                {
                                    extractedIconPath = shortcutInfo.Target;
                                }
                                extractedIconPath = extractedIconPath + ",0";
                            }
                            var shortcutEl = new XElement("shortcut", new XAttribute("target", shortcutInfo.Target));
                            ShortcutHelper.SetShortcutIncl(shortcut, shortcutInfo.Target, exclusionOptions);
                            if (!string.IsNullOrEmpty(shortcutInfo.Description))
                                shortcutEl.SetAttributeValue("descr", shortcutInfo.Description);
                            if (!string.IsNullOrEmpty(shortcutInfo.HotKey))
                                shortcutEl.SetAttributeValue("hot_key", shortcutInfo.HotKey);
                            if (!string.IsNullOrEmpty(extractedIconPath))
                                shortcutEl.SetAttributeValue("icon_path", extractedIconPath);
                            if (!string.IsNullOrEmpty(shortcutInfo.WorkingDir))
                                shortcutEl.SetAttributeValue("work_dir", shortcutInfo.WorkingDir);
                            shortcutEl.SetAttributeValue("wnd_style", shortcutInfo.WindowStyle);
                            shortcutEl.SetAttributeValue("adv", shortcutInfo.IsAdvertized);
                            if (!string.IsNullOrEmpty(shortcutInfo.ExtractedIconPath))
                                shortcutEl.SetAttributeValue("icon_extracted", PathUtils.GetRelativePath(shortcutInfo.ExtractedIconPath, diffDir));
                            // Each argument becomes an argument child with a 1-based pos. An
                            // argument wrapped in double quotes is stored without them and flagged
                            // quotes=1.
                            for (int i = 0; i < args.Count; i++)
                            {
                                var argEl = new XElement("argument");
                                argEl.Add(new XAttribute("pos", i + 1));
                                if (args[i].StartsWith("\"") && args[i].EndsWith("\""))
                                {
                                    argEl.Add(new XAttribute("value", args[i].Trim(new char[] { '"' })), new XAttribute("quotes", 1));
                                }
                                else
                                {
                                    argEl.Add(new XAttribute("value", args[i]), new XAttribute("quotes", 0));
                                }
                                shortcutEl.Add(argEl);
                            }
                            shortcut.Add(shortcutEl);
                            shortcut.SetAttributeValue("parsed", 1);
                        }
                        else
                        {
                            // A parsed shortcut that the tool reports as not local gets incl=0 and
                            // no shortcut child.
                            shortcut.SetAttributeValue("incl", 0);
                        }
                    }
                }
            }
        }

        //Parse Arguments
        public static List<string> ParseShortcutArguments(string commandLine)
        {
            // The split predicate flips inQuotes at every double quote and treats only spaces
            // outside quotes as separators, so the captured flag relies on each character being
            // tested once, in order. Pieces are trimmed, doubled quotes are collapsed to one, and
            // empty pieces are dropped. In -a "C:\My Dir" -b, only the two spaces outside the
            // quotes separate arguments.
            bool inQuotes = false;
            return commandLine.Split(c =>
            {
                if (c == '\"')
                    inQuotes = !inQuotes;
                return !inQuotes && c == ' ';
            })
                .Select(arg => arg.Trim().Replace("\"\"", "\""))
                .Where(arg => !string.IsNullOrEmpty(arg)).ToList();
        }

        //Parse Appended File
        public static void ParseAppendedFile(XElement element, string textFilesPath)
        {
            // Handles only elements with type app and si 3. parsed ends as 1 only when appended
            // text is found and recorded. It stays 0 when the file counts as new, CompareIniFiles
            // returns true, the size check fails, the old text is at neither end, or an exception
            // occurs.
            var fType = element.Attribute("type");
            var fSi = element.Attribute("si");
            if (fType != null && fType.Value.CompareTo("app") == 0 &&
                fSi != null && fSi.Value.CompareTo("3") == 0)
            {
                string filePathNew;
                string filePathOld;
                Boolean isNew;
                bool wasAppended = false;
                GetParseFileParameters(element, textFilesPath, out filePathNew, out filePathOld, out isNew);
                if (!isNew && !IniFileParser.CompareIniFiles(filePathOld, filePathNew, element, "appendedFile"))
                {
                    var size = element.Attribute("size");
                    var oldSize = element.Attribute("size1");
                    try
                    {
                        // The new size must exceed the old size in size1, and both must parse as
                        // Int32; a parse failure is caught below.
                        if (size != null && oldSize != null && Convert.ToInt32(size.Value) > Convert.ToInt32(oldSize.Value))
                        {
                            string encType = "ansi";
                            // Attributes are set to Normal so that a read/write handle can be
                            // opened, then restored afterwards. IsUnicode closes the stream before
                            // the restore.
                            ZetaLongPaths.Native.FileAttributes fileAttributes = ZlpIOHelper.GetFileAttributes(filePathNew);
                            ZlpIOHelper.SetFileAttributes(filePathNew, ZetaLongPaths.Native.FileAttributes.Normal);
                            var fs = new FileStream(ZlpIOHelper.CreateFileHandle(filePathNew, ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read), SysFileAccess.ReadWrite);
                            // A byte-order mark at the start labels the appended text unicode;
                            // otherwise it is labelled ansi.
                            if (IsUnicode(fs))
                            {
                                encType = "unicode";
                            }
                            ZlpIOHelper.SetFileAttributes(filePathNew, fileAttributes);
                            // Both files are read as ISO-8859-1, which maps each byte to one
                            // character, so any content, a BOM included, is compared and sliced by
                            // byte count.
                            string newText = ZlpIOHelper.ReadAllText(filePathNew, System.Text.Encoding.GetEncoding("ISO-8859-1"));

                            string oldText = ZlpIOHelper.ReadAllText(filePathOld, System.Text.Encoding.GetEncoding("ISO-8859-1"));
                            // If the new text starts with the old, app is 2 and the tail is
                            // stored; if it only ends with it, app is 1 and the head is stored.
                            // For example, old "abc" with new "abcde" gives app 2 and "de", and
                            // new "xyabc" gives app 1 and "xy".
                            if (newText.StartsWith(oldText) || newText.EndsWith(oldText))
                            {
                                element.SetAttributeValue("app", newText.StartsWith(oldText) ? 2 : 1);
                                element.SetAttributeValue("si", 4);
                                var data = new XElement("appended",
                                    new XAttribute("type", encType),
                                    new XCData(newText.StartsWith(oldText) ? newText.Substring(oldText.Length) : newText.Substring(0, newText.Length - oldText.Length)));
                                element.Add(data);
                                wasAppended = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure, such as an unparsable size or an I/O error, leaves
                        // parsed=0.
                        wasAppended = false;
                    }
                }
                element.SetAttributeValue("parsed", wasAppended ? 1 : 0);
            }
        }

        //Parse Ini File
        public static void ParseIniFile(XElement element, string textFilesPath)
        {
            // Handles ini elements whose si is not 1. parsed takes the result of
            // IniFileParser.CompareIniFiles, which gets an empty old path when the file counts as
            // new.
            var fType = element.Attribute("type");
            var fSi = element.Attribute("si");
            if (fType != null && fType.Value.CompareTo("ini") == 0 &&
                fSi != null && fSi.Value.CompareTo("1") != 0)
            {
                string filePathNew;
                string filePathOld;
                Boolean isNew;
                GetParseFileParameters(element, textFilesPath, out filePathNew, out filePathOld, out isNew);
                if (!(isNew ? IniFileParser.CompareIniFiles(string.Empty, filePathNew, element, "iniFile")
                                                                :
                              IniFileParser.CompareIniFiles(filePathOld, filePathNew, element, "iniFile")))
                {
                    element.SetAttributeValue("parsed", 0);
                }
                else
                {
                    element.SetAttributeValue("parsed", 1);
                }
            }
        }

        //Method for parsing
        private static void GetParseFileParameters(XElement element, string textFilesPath, out string pathNew, out string pathOld, out Boolean isNew)
        {
            // Resolves the current path, caching it in cp as ParseShortcuts does, and resolves the
            // old copy's path from cp1. The element must carry an si attribute; si 2 marks the
            // file as new, and then no old path is looked up.
            pathOld = string.Empty;
            isNew = (element.Attribute("si").Value.CompareTo("2") == 0);
            if (element.Attribute("cp") != null)
            {
                pathNew = element.Attribute("cp").Value;
            }
            else
            {
                pathNew = ZlpPathHelper.Combine(string.Join("\\", element.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()),
                 element.Attribute("name").Value);
                element.SetAttributeValue("cp", pathNew);
            }
            if (!isNew)
            {
                var cp1Att = element.Attribute("cp1");
                // A missing cp1, or one equal to the current path, also counts as new. A cp1 with
                // ":\" at index 1, such as "C:\x.ini", is used as is. Any other cp1 is taken
                // relative to textFilesPath, so "old\a.ini" under "D:\snap" gives
                // "D:\snap\old\a.ini".
                if (cp1Att != null && cp1Att.Value.CompareTo(pathNew) != 0)
                {
                    if (cp1Att.Value.IndexOf(@":\") == 1)
                    {
                        pathOld = cp1Att.Value;
                    }
                    else
                    {
                        pathOld = ZlpPathHelper.Combine(textFilesPath, cp1Att.Value);
                    }
                    isNew = false;
                }
                else
                {
                    isNew = true;
                }
            }
        }

        //check if file is unicode
        private static bool IsUnicode(FileStream fs)
        {
            // Reads the first four bytes and closes the given stream, so the caller must not use
            // it afterwards. Returns true for the UTF-16 big- and little-endian, UTF-8 and UTF-32
            // byte-order marks. For a file shorter than four bytes, the unread bytes stay zero
            // when tested.
            byte[] header = new byte[4];
            fs.Read(header, 0, 4);
            fs.Close();
            if (header.Length < 2) return false;
            if (header[0] == 0xfe && header[1] == 0xff) return true;
            if (header[0] == 0xff && header[1] == 0xfe) return true;
            if (header.Length < 3) return false;
            if (header[0] == 0xef && header[1] == 0xbb && header[2] == 0xbf) return true;
            if (header.Length < 4) return false;
            if (header[0] == 0x00 && header[1] == 0x00 && header[2] == 0xfe && header[3] == 0xff) return true;
            if (header[0] == 0xff && header[1] == 0xfe && header[2] == 0x00 && header[3] == 0x00) return true;
            return false;
        }
    }
}
