using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using Microsoft.Win32;
using PACE.Common.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    /// <summary>
    /// Static helpers that turn the two snapshot files of one machine into a single .cme change
    /// file, and that filter a .cme against freshly read registry or drive nodes.
    /// </summary>
    internal class MachineHelper
    {
        /// <summary>
        /// Order matters: the external compare starts before the snapshots are loaded, and its
        /// result is merged only after the in-process comparison and Monitor.Wait. A cancellation
        /// at either check leaves no .cme written and the temp snapshots in place.
        /// </summary>
        public static void CmeCreate(string snapshotDirPath, string cmePath, BackgroundWorker bw)
        {
            var snap1 = SnapshotHelper.CreateSnapshotPath(snapshotDirPath, 1);
            var snap2 = SnapshotHelper.CreateSnapshotPath(snapshotDirPath, 2);

            // Cancellation is checked before any work starts, so a cancelled worker skips even the
            // external compare.
            if (bw.CancellationPending) return;

            var cmeFile = new XDocument(new XDeclaration("1.0", "utf-16", "yes"));

            cmeFile.Add(new XElement("cmeFile"));

            //---------------------------------issie 146164958, problem if msidiff is already running and cme is done with message after diff--------------
            ExternalSnapshotTool.Current.Compare(ZlpPathHelper.GetDirectoryPathNameFromFilePath(snap1));

            // Throws FileNotFoundException if either snapshot is missing, so no partial .cme is
            // saved.
            var snapshot1Doc = LoadSnapshot(snap1, "FIRST_SNAP_LOADING", "FIRST_SNAP_NOTEXISTS");
            var snapshot2Doc = LoadSnapshot(snap2, "SECOND_SNAP_LOADING", "SECOND_SNAP_NOTEXISTS");

            SnapshotComparer.CompareGenratorSnapshots(snapshot1Doc, snapshot2Doc, cmeFile, bw);

            // The external tool is cancelled here because it was started above; returning without
            // Cancel would leave its monitor waiting.
            if (bw.CancellationPending)
            {
                //exit
                ExternalSnapshotTool.Current.Monitor?.Cancel();
                return;
            }

            // Blocks until the external diff finishes; the merge below needs its output. A tool that
            // compares in place has no monitor.
            ExternalSnapshotTool.Current.Monitor?.Wait(bw);
            if (ExternalSnapshotTool.Current.Monitor?.Error == true) return; //if an error occured, the semaphor in the diff tool tries to synchronize input that never comes, exit for messagebox return/dispose
            ExternalSnapshotTool.Current.MergeDiffFile(ref cmeFile, ZlpPathHelper.GetDirectoryPathNameFromFilePath(snap1));
            SaveCmeFile(cmePath, cmeFile);
            // Temp data is removed only after a successful save, so a failure earlier keeps the
            // snapshots for another attempt.
            CleanUpTempData(snap1, snap2);
            Logger.Log(LogLevel.Debug, Messages.GetText("CME_OK"));
        }

        /// <summary>
        /// Filtering registry/localdrives keys from .cme file. This method is used after 
        /// random read is cancelled. It uses store/restore "incl" attribute feature. In
        /// the root (currently checking) there may be keys ("incl" attribute) which are
        /// actually read, but according to .cme file should be marked as skipped. 
        /// At this point we are changing such keys. 
        /// </summary>
        /// <param name="cme">Loaded .cme file</param>
        /// <param name="root">Has are read recently nodes.(registry/localdrives)</param>
        /// <param name="containerNodeName">"keys" for registry/"files" for localdrives</param>
        /// <param name="elementNodeName">"key" for registry/"file" for localdrives</param>
        /// <param name="ancestorAttribute">"trpath" for registry/"name" for localdrives</param>
        public static void FilteringByCme(XContainer cme, XContainer root, string containerNodeName, string elementNodeName, string ancestorAttribute)
        {
            // Only containers with incl="1" are taken, and only when HasElements agrees with the
            // presence of elementNodeName children. A container holding only other element types
            // fails both branches and is ignored.
            foreach (var element in cme.Descendants(containerNodeName).Where(element =>
            {
                var includeAttribute = element.Attribute("incl");
                var nodes = element.Elements(elementNodeName);
                return includeAttribute != null && includeAttribute.Value == "1" &&
                       ((!element.HasElements && !nodes.Any() || (element.HasElements && nodes.Any())));
            }))
            {
                // A container with children marks each child; an empty one is itself matched by id
                // and path.
                if (element.HasElements)
                {
                    foreach (var keyEl in element.Elements(elementNodeName))
                    {
                        UpdateInclAttributes(root, containerNodeName, elementNodeName, ancestorAttribute, keyEl);
                    }
                }
                else
                {
                    UpdateInclAttributes(root, containerNodeName, elementNodeName, ancestorAttribute, element);
                }
            }
        }

        /// <summary>
        /// Setting 0 to incl attribute for the node containg the same trpath attribute value. 
        /// </summary>
        /// <param name="root">Has are read recently nodes.</param>
        /// <param name="containerNodeName">"keys" for registry/"files" for localdrives</param>
        /// <param name="elementNodeName">"key" for registry/"file" for localdrives</param>
        /// <param name="ancestorAttribute">"trpath" for registry/"name" for localdrives</param>
        /// <param name="element">Has attribute with id (of node)</param>
        private static void UpdateInclAttributes(XContainer root, string containerNodeName, string elementNodeName, string ancestorAttribute, XElement element)
        {
            // Throws NullReferenceException if the cme element has no "id"; every root element of
            // elementNodeName is also read for "id" below, under the same rule.
            var containerId = element.Attribute("id").Value;
            var path = AncestorsToString(containerNodeName, ancestorAttribute, element);
            foreach (var nestedElement in root.Descendants(elementNodeName).Where(el => el.Attribute("id").Value == containerId))
            {
                // An id can repeat under different containers, so the joined ancestor path decides
                // the match. Only the first match is changed.
                if (AncestorsToString(containerNodeName, ancestorAttribute, nestedElement).CompareTo(path) == 0)
                {
                    nestedElement.Attribute("incl").Value = "0";
                    break;
                }
            }
        }

        /// <summary>
        /// Concatenating attribute values of the parent nodes.
        /// </summary>
        /// <param name="containerNodeName">"keys" for registry/"files" for localdrives</param>
        /// <param name="ancestorAttribute">"trpath" for registry/"name" for localdrives</param>
        /// <param name="element">Has "containerNodeName" parent node, has ancestorAttribute attribute</param>
        /// <returns>Parent nodes attribute values</returns>
        private static string AncestorsToString(string containerNodeName, string ancestorAttribute, XElement element)
        {
            // Joins the attribute of every containerNodeName ancestor from outermost to innermost,
            // trimming trailing backslashes. For example, trpath values "HKCU\" and "Software"
            // give "HKCU\Software". The element itself counts only if it is named
            // containerNodeName.
            return string.Join(@"\", element.AncestorsAndSelf(containerNodeName)
                                            .Select(e => e.Attribute(ancestorAttribute).Value.TrimEnd('\\'))
                                            .Reverse().ToArray());
        }

        private static void CleanUpTempData(string snap1, string snap2)
        {
            // Removes the "MsiGenStartup" RunOnce value so the tool does not start again at the
            // next logon; a missing key or value is skipped.
            var appRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true);

            if (appRegKey != null && appRegKey.GetValueNames().Contains("MsiGenStartup"))
            {
                appRegKey.DeleteValue("MsiGenStartup");
            }

            appRegKey?.Close();

            SnapshotHelper.CleanUp(ZlpPathHelper.GetFullPath(snap1), false);
            ZlpIOHelper.DeleteFile(snap2);
            ZlpIOHelper.DeleteFile(snap1);
        }

        private static void SaveCmeFile(string cmePath, XDocument cmeFile)
        {
            // The file is named after the machine, so each save replaces the earlier .cme of the
            // same machine in cmePath.
            var cmeName = Environment.MachineName + ".cme";
            var machinePathCme = ZlpPathHelper.Combine(cmePath, cmeName);
            var xml = cmeFile.ToString(SaveOptions.DisableFormatting);
            //remove whitespaces between element tags, see more: profiles/endpoint-config/snapshot/post-read/coll:register[@as='point']//cm:replace-many[@regex = '(>\s+<)' and @replacement = '><']
            var pattern = new Regex(@">\s+<");
            // This also removes whitespace-only text between tags inside values, not only
            // indentation.
            xml = pattern.Replace(xml, @"><");

            if (ZlpIOHelper.FileExists(machinePathCme))
            {
                ZlpIOHelper.DeleteFile(machinePathCme);
            }

            ZlpIOHelper.WriteAllText(machinePathCme, xml);
        }

        private static XDocument LoadSnapshot(string snap, string logResKey, string exResKey)
        {
            Logger.Log(LogLevel.Debug, Messages.GetText(logResKey));
            if (!ZlpIOHelper.FileExists(snap))
            {
                // The external compare that CmeCreate started is stopped, so its monitor does not
                // go on waiting.
                ExternalSnapshotTool.Current.Monitor?.Cancel();
                throw new FileNotFoundException(Messages.GetText(exResKey));
            }

            return SnapshotHelper.LoadSanitizedSnapshot(snap);
        }
    }
}
