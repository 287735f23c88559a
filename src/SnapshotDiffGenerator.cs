/*
 * Builds one diff document from two unpacked snapshots and saves it. The in-process comparison
 * fills the document first, then the external tool's diff is merged, the exclusion list filters
 * the result, and shortcut, ini, appended-file and product details are added. The worker's
 * cancellation flag is checked between these steps, and a cancelled or failed run returns before
 * saving, so no diff file is left behind.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using BusinessLayer.Snapshots.Snapshots.Parsing;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Writes the diff file of two unpacked snapshots: the in-process comparison, the external
    /// tool's diff, the exclusion lists, shortcuts, ini and appended files, and the products.
    /// </summary>
    public class SnapshotDiffGenerator
    {
        private readonly CompareSnapShotsInput input;

        public SnapshotDiffGenerator(CompareSnapShotsInput input)
        {
            this.input = input;
        }

        /// <summary>
        /// Throws when an archive was not unpacked. Writes no file when the worker is cancelled
        /// between two steps or when the external tool fails. path becomes the product's file name
        /// in the same folder when the diff holds a product.
        /// </summary>
        public void GenerateDiffFile(ref string path, SnapshotUnpackResult unpackResult)
        {
            if (unpackResult != SnapshotUnpackResult.OK)
            {
                // Snapshot1Failed gives the first-snapshot message, and any other non-OK result
                // gives the second.
                throw new FileNotFoundException(Messages.GetText(unpackResult == SnapshotUnpackResult.Snapshot1Failed ? "FIRST_SNAP_NOTEXISTS" : "SECOND_SNAP_NOTEXISTS"));
            }

            var worker = input.BackgroundWorker;
            var secondFolder = input.TempSnapshotFolder;
            // Without a second folder, snapshots 1 and 2 of the same temp folder are compared.
            // With one, each folder's snapshot is renamed to number 1 and the two folders are
            // compared.
            var secondId = 2;
            if (input.SnapShotFolder2 != null)
            {
                // The external tool compares snapshot 1 of each folder.
                SnapshotComparer.ActualizeSnapshotFileNames(input.TempSnapshotFolder, 1);
                SnapshotComparer.ActualizeSnapshotFileNames(input.TempSnapshotFolder2, 1);
                secondFolder = input.TempSnapshotFolder2;
                secondId = 1;
            }

            var first = SnapshotHelper.LoadSanitizedSnapshot(SnapshotHelper.CreateSnapshotPath(input.TempSnapshotFolder, 1));
            var second = SnapshotHelper.LoadSanitizedSnapshot(SnapshotHelper.CreateSnapshotPath(secondFolder, secondId));
            // XDocument.Save follows this declaration, so the saved diff file is UTF-16.
            var diff = new XDocument(new XDeclaration("1.0", "utf-16", "yes"), new XElement("diff"));
            SnapshotComparer.CompareGenratorSnapshots(first, second, diff, worker);
            if (worker.CancellationPending)
            {
                return;
            }

            var tool = ExternalSnapshotTool.Current;
            // The external tool runs only when at least one section is set to be snapshotted
            // externally. Otherwise the diff holds only the in-process comparison.
            if (tool.IsLoaclFilesSnapshotExternal || tool.IsRegistrySnaphotExternal || tool.IsNetworkFilesSnapshotExternal ||
                tool.IsEnvVarsSnapshotExternal || tool.IsServicesSnapshotExternal || tool.IsPrintersSnapshotExternal ||
                tool.IsNetworkAdaptersSnapshotExternal || tool.IsPermissionSnapshotExternal)
            {
                tool.Compare(input.TempSnapshotFolder, input.SnapShotFolder2 != null ? input.TempSnapshotFolder2 : null);
                // With no monitor there is nothing to wait on, and the tool's diff is merged at
                // once.
                if (tool.Monitor != null)
                {
                    tool.Monitor.Wait(worker);
                    // Error is also true when Wait killed the run because the worker was
                    // cancelled, so both a failed run and a cancelled run end here without saving.
                    if (tool.Monitor.Error)
                    {
                        return;
                    }
                }

                tool.MergeDiffFile(ref diff, input.TempSnapshotFolder);
            }

            if (worker.CancellationPending)
            {
                return;
            }

            if (input.ExclusionList != null)
            {
                new FilterManager(input.ExclusionList).Filter(diff);
            }

            // The file list is taken after filtering, so excluded files get no shortcut, ini or
            // appended-file parsing.
            var files = diff.Root.Descendants("file").ToList();
            ShortcutParser.ParseShortcuts(files.Where(file => (string)file.Attribute("type") == "lnk").ToList(),
                                          input.ShortcutExclusionOptions, input.TempSnapshotFolder, path);
            var textFilesPath = ZlpPathHelper.Combine(input.TempSnapshotFolder, "txt_files");
            foreach (var file in files)
            {
                ShortcutParser.ParseIniFile(file, textFilesPath);
                ShortcutParser.ParseAppendedFile(file, textFilesPath);
            }

            ShortcutParser.ParseMultistringAppended(diff);
            if (worker.CancellationPending)
            {
                return;
            }

            var fileName = ZlpPathHelper.GetFileNameFromFilePath(path);
            var productFileName = fileName;
            ShortcutHelper.SetProductAttributes(diff.Root, ref productFileName);
            if (productFileName != fileName)
            {
                path = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(path), productFileName);
            }

            ShortcutHelper.SetInsInclAttr(diff.Root);
            diff.Save(path);
        }
    }
}
