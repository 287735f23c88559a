/*
 * Takes file-system and registry snapshots by running external command-line tools, and compares
 * two snapshots the same way. CreateMultiSnapshot stores its arguments and queues two pool
 * workers, one for local drives and one for registry roots. Each worker picks the next selected,
 * not-started item from SnapshotConfiguration and runs ssMake for it on its own thread, then sets
 * its ManualResetEvent once scanning finishes or is aborted. After both events fire,
 * MergePartialSnapshots writes a header snapshot, appends each finished part and deletes the
 * parts. Configure must run first because it sets fullDir, and Compare plus MergeDiffFile produce
 * and fold in the ssCompare diff.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.Snapshots;
using PACE.Common.Logging;
using ZetaLongPaths;
using Native = ZetaLongPaths.Native;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    internal class SsMakeExternalSnapshotTool : ISnapshotTool, IConfigurationNode
    {
        /// <summary>
        /// The presence of this marker in the base directory makes Configure leave the tool off.
        /// Setting Use to false creates it, and Reset deletes it.
        /// </summary>
        private const String ToolFailureFileName = "tool.failure";
        
        /// <summary>
        /// Sizes resetEvents; the two index constants pick the event each worker sets.
        /// </summary>
        private const int NumThreads = 2;
        private const int FileSystemIndex = 0;
        private const int RegistryIndex = 1;

        /// <summary>
        /// Set by Configure to the architecture folder under Tools\ssTools, with a trailing
        /// backslash so executable names can be appended directly; stays null until Configure gets
        /// a parseable useTool attribute.
        /// </summary>
        private String fullDir;
        private bool useTool;
        /// <summary>
        /// Created once in the constructor; Compare hands it each ssCompare process to watch.
        /// </summary>
        private SsMakeToolMonitor monitor;
        /// <summary>
        /// Stored by CreateMultiSnapshot; both workers lock on it and update its scan flags.
        /// </summary>
        private SnapshotSemaphor semaphor;
        /// <summary>
        /// One event per worker, replaced on each CreateMultiSnapshot call.
        /// </summary>
        private ManualResetEvent[] resetEvents = new ManualResetEvent[NumThreads];
        private object abortLocker = new object();

        public SsMakeExternalSnapshotTool()
        {
            monitor = new SsMakeToolMonitor(this);
        }

        /// <summary>
        /// Only the registry and local-file snapshots go through the external tool, and only while
        /// useTool is set.
        /// </summary>
        public Boolean IsRegistrySnaphotExternal
        {
            get { return useTool; }
        }

        public Boolean IsLoaclFilesSnapshotExternal
        {
            get { return useTool; }
        }

        /// <summary>
        /// These kinds always return false, so they are never reported as external.
        /// </summary>
        public Boolean IsNetworkFilesSnapshotExternal
        {
            get { return false; }
        }

        public Boolean IsPrintersSnapshotExternal
        {
            get { return false; }
        }

        public Boolean IsEnvVarsSnapshotExternal
        {
            get { return false; }
        }

        public Boolean IsServicesSnapshotExternal
        {
            get { return false; }
        }

        public Boolean IsNetworkAdaptersSnapshotExternal
        {
            get { return false; }
        }

        public Boolean IsPermissionSnapshotExternal
        {
            get { return false; }
        }

        [Obsolete("I suppose this property is not needed anymore.")]
        public Boolean Use
        {
            get
            {
                return useTool;
            }
            set
            {
                // An empty marker file is written, and CreateAlways truncates an existing one, so
                // the next Configure keeps the tool disabled even when both executables exist.
                if (!value)
                {
                    // Create an empty file.
                    new FileStream(ZlpIOHelper.CreateFileHandle(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        ToolFailureFileName), Native.CreationDisposition.CreateAlways,
                        Native.FileAccess.GenericWrite, Native.FileShare.Read), FileAccess.ReadWrite).Close();
                }
                else
                {
                    // Deleting the marker lets a later Configure enable the tool again.
                    Reset();
                }

                useTool = value;
            }
        }
        public ToolMonitor Monitor
        {
            get
            {
                return monitor;
            }
        }

        private string SnapshotDirPath { get; set; }
        private int SnapshotId { get; set; }
        private bool CopyFiles { get; set; }
        private string SnapshotPath { get; set; }

        /// <summary>
        /// Blocks until both workers signal and returns false in every case, so the return value
        /// carries no outcome; IsSnapshotCreated checks the merged file instead.
        /// </summary>
        public Boolean CreateMultiSnapshot(string snapshotDirPath, int snapshotId, Boolean copyFiles, SnapshotSemaphor semaphor)
        {
            // These values must be stored before the workers are queued, because the workers and
            // MergePartialSnapshots read them from the instance.
            this.semaphor = semaphor;
            SnapshotDirPath = snapshotDirPath;
            SnapshotId = snapshotId;
            CopyFiles = copyFiles;

            for (int i = 0; i < NumThreads; i++)
            {
                // New events are created on every call, so each run waits only on its own workers'
                // signals; the previous run's events are released first.
                resetEvents[i]?.Close();
                resetEvents[i] = new ManualResetEvent(false);
            }

            // Each worker loops until AbortSnapshoting or ProgressState.IsScanFinished becomes
            // true, so this call can wait through several items per worker.
            ThreadPool.QueueUserWorkItem(ThreadFileSystem);
            ThreadPool.QueueUserWorkItem(ThreadRegistry);

            foreach (ManualResetEvent resetEvent in resetEvents)
            {
                // There is no timeout, so the method returns only after both worker loops have
                // ended.
                resetEvent.WaitOne();
            }

            // On abort the part files and their logs stay on disk, because only the merge deletes
            // them.
            if (!SnapshotConfiguration.AbortSnapshoting)
            {
                MergePartialSnapshots();
            }
            return false;
        }

        /// <summary>
        /// Runs ssMake once in header mode to create ssMake_snapshot{id}.snap. It then appends
        /// every finished part file to that file, drives first and then registry roots, in
        /// configuration order, and deletes all part and log files.
        /// </summary>
        public void MergePartialSnapshots()
        {
            IEnumerable<String> regRoots = SnapshotConfiguration.RegistryRoots.Where(root => root.IsSelected).Select(root => root.Name);
            IEnumerable<String> drives = SnapshotConfiguration.LocalDrives.Where(drive => drive.IsSelected).Select(drive => drive.Name);
            
            // Example: with drives C: and D: and root HKLM selected, the string is "C: D: HKLM".
            string resourceToScan = string.Join(" ", drives) + " " + string.Join(" ", regRoots);
            string snapshotName;
            // No item is passed here, so this run cannot be cancelled by deselection or abort and
            // waits until the tool exits.
            CreatePartialSnapshot(SnapshotDirPath, resourceToScan, SnapshotId, true, CopyFiles, out snapshotName);
            SnapshotPath = snapshotName;

            // Delete temporary files
            foreach (SnapshotConfiguration.ScannedItem drive in SnapshotConfiguration.LocalDrives)
            {
                // Only parts that reached ScanFinished are appended; unselected or interrupted
                // parts are deleted without being merged.
                if (drive.IsSelected && drive.State == SnapshotConfiguration.ScanState.ScanFinished)
                {
                    AppendFile(SnapshotPath, drive.SnapshotPath);
                }

                // Cleanup runs for every drive whether or not its part was appended.
                if (ZlpIOHelper.FileExists(drive.SnapshotPath))
                    ZlpIOHelper.DeleteFile(drive.SnapshotPath);

                // Each part has a log with the same name and a .log extension, as built in
                // BuildPartialSnapCommandLineArgs.
                var logFilePath = ZlpPathHelper.ChangeExtension(drive.SnapshotPath, ".log");
                if (ZlpIOHelper.FileExists(logFilePath))
                {
                    ZlpIOHelper.DeleteFile(logFilePath);
                }
            }

            // Registry parts go through the same append-then-delete steps after all drive parts.
            foreach (SnapshotConfiguration.ScannedItem regRoot in SnapshotConfiguration.RegistryRoots)
            {
                if (regRoot.IsSelected && regRoot.State == SnapshotConfiguration.ScanState.ScanFinished)
                {
                    AppendFile(SnapshotPath, regRoot.SnapshotPath);
                }

                if (ZlpIOHelper.FileExists(regRoot.SnapshotPath))
                    ZlpIOHelper.DeleteFile(regRoot.SnapshotPath);

                var logFilePath = ZlpPathHelper.ChangeExtension(regRoot.SnapshotPath, ".log");
                if (ZlpIOHelper.FileExists(logFilePath))
                {
                    ZlpIOHelper.DeleteFile(logFilePath);
                }
            }
        }
        
        /// <summary>
        /// By default compares snapshots 1 and 2 in one folder. With a second folder it compares
        /// snapshot 1 of each folder, and the diff and log are always written to the first folder.
        /// </summary>
        public Boolean Compare(string snapshotFolder, string snapshotFolder2 = null)
        {
            string snapshotPath1 = CreateSnapshotName(snapshotFolder, 1);
            string snapshotPath2 = CreateSnapshotName(snapshotFolder, 2);
            string diffFile = CreateDiffFileName(snapshotFolder);

            if (snapshotFolder2 != null)
            {
                snapshotPath1 = CreateSnapshotName(snapshotFolder, 1);
                snapshotPath2 = CreateSnapshotName(snapshotFolder2, 1);
                diffFile = CreateDiffFileName(snapshotFolder);
            }
            
            // The two missing-snapshot cases throw different messages, so a caller can tell which
            // one is absent.
            if (!ZlpIOHelper.FileExists(snapshotPath1))
            {
                throw new FileNotFoundException(Messages.GetText("FIRST_SNAP_NOTEXISTS"));
            }

            if (!ZlpIOHelper.FileExists(snapshotPath2))
            {
                throw new FileNotFoundException(Messages.GetText("SECOND_SNAP_NOTEXISTS"));
            }

            string logFile = ZlpPathHelper.Combine(snapshotFolder, "ssCompare.log");
            // fullDir already ends with a backslash, so the file name is appended directly.
            string processExe = fullDir + "ssCompare.exe";
            // A missing compare tool returns false instead of throwing.
            if (!ZlpIOHelper.FileExists(processExe))
            {
                return false;
            }

            // The old log is removed so the monitor reads only this run's output.
            if (ZlpIOHelper.FileExists(logFile))
            {
                ZlpIOHelper.DeleteFile(logFile);
            }

            // Example: for folder F the arguments are "F\ssMake_snapshot1.snap"
            // "F\ssMake_snapshot2.snap" "F\ssCompare_diff.mgp" -getallreg -filepath, with the -l
            // log option added next.
            String processArgs = "\"" + snapshotPath1 + "\" " + "\"" + snapshotPath2 + "\" " + "\"" + diffFile + "\" " + "-getallreg " + "-filepath";
            // logFile is always built from Combine above, so the -l option is appended on every
            // call.
            if (!string.IsNullOrEmpty(logFile))
            {
                processArgs += " -l \"" + logFile + "\"";
            }

            Process process = PrepareProcess(processExe, processArgs);
            // The monitor is prepared before Start so it holds the process and the diff path
            // before it begins to watch.
            monitor.Prepare(process, new ToolOperationData(snapshotFolder, 0, diffFile));
            monitor.LogFileName = logFile;
            process.Start();
            // Waits 100 ms between starting the process and starting the monitor. The method then
            // returns without waiting, so the result arrives through the monitor.
            Thread.Sleep(100);
            monitor.StartMonitoring();
            return false;
        }

        public Boolean IsSnapshotCreated(string snapshotDirName, int snapshotId)
        {
            string snapName = CreateSnapshotName(snapshotDirName, snapshotId);
            // A zero-length file counts as not created.
            return ZlpIOHelper.FileExists(snapName) && ((new ZlpFileInfo(snapName)).Length > 0L);
        }

        public void CleanUp(string snapshotDirPath, int snapshotId)
        {
            try
            {
                // An id of 0 deletes both snapshots, 1 or 2 deletes only that one, and any other
                // id deletes nothing.
                if (snapshotId == 1 || snapshotId == 0)
                {
                    string snapshotPath1 = CreateSnapshotName(snapshotDirPath, 1);
                    if (ZlpIOHelper.FileExists(snapshotPath1))
                    {
                        ZlpIOHelper.DeleteFile(snapshotPath1);
                    }
                }
                if (snapshotId == 2 || snapshotId == 0)
                {
                    string snapshotPath2 = CreateSnapshotName(snapshotDirPath, 2);
                    if (ZlpIOHelper.FileExists(snapshotPath2))
                    {
                        ZlpIOHelper.DeleteFile(snapshotPath2);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message + "\\n" + ex.StackTrace;
                // Failures are logged at INFO and swallowed, so cleanup never throws to the
                // caller.
                Logger.Log(LogLevel.INFO, message);
            }
        }
        
        [Obsolete("We never really configure the tool")]
        public void Configure(XElement toolConfigNode)
        {
            // Starts from false, so a missing node or attribute leaves the tool disabled.
            useTool = false;
            if (toolConfigNode == null)
            {
                return;
            }

            XAttribute useToolAttribute = toolConfigNode.Attribute("useTool");
            // TryParse writes false into useTool when the text does not parse, so a bad value also
            // disables the tool.
            if (useToolAttribute == null || !Boolean.TryParse(useToolAttribute.Value, out useTool))
            {
                return;
            }

            // IntPtr.Size * 8 is 32 or 64, so a 64-bit process resolves the tool folder to
            // Tools\ssTools\x64\ under the base directory.
            fullDir = AppDomain.CurrentDomain.BaseDirectory + "Tools\\ssTools\\x" + (IntPtr.Size * 8).ToString() + "\\";
            // Both executables must exist for the tool to stay on, and the failure marker must be
            // absent.
            useTool = useTool && ZlpIOHelper.FileExists(fullDir + "ssMake.exe") && ZlpIOHelper.FileExists(fullDir + "ssCompare.exe");
            useTool = useTool && !ZlpIOHelper.FileExists(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, ToolFailureFileName));
        }

        public string NodeName
        {
            get { return "SsSnapshotTool"; }
        }

        /// <summary>
        /// Writes the tool folder as the element text; a null element is ignored.
        /// </summary>
        public void SaveConfiguration(XmlElement element)
        {
            if (element == null)
            {
                return;
            }

            element.InnerText = fullDir;
        }

        /// <summary>
        /// Loads the ssCompare diff and makes it the summary, replacing the caller's document
        /// through ref. The five sections listed below are taken over from the caller's document,
        /// and the diff file is deleted afterwards, so a second call throws FileNotFoundException.
        /// </summary>
        public void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath)
        {
            string diffSsPath = CreateDiffFileName(snapshotDirPath);
            if (!ZlpIOHelper.FileExists(diffSsPath))
            {
                throw new FileNotFoundException(Messages.GetText("EXTERNALDIFF_NOTFOUND"));
            }

            XDocument diffSsSummary;
            using (XmlTextReader textReader = new XmlTextReader(diffSsPath))
            {
                // A null resolver stops the reader from resolving external resources referenced by
                // the diff file.
                textReader.XmlResolver = null;
                diffSsSummary = XDocument.Load(textReader);
                textReader.Close();
            }

            // Merge root elements.
            diffSsSummary.Root.RemoveAttributes();
            diffSsSummary.Root.Name = diffSummary.Root.Name;
            diffSsSummary.Root.Add(diffSummary.Root.Attributes().ToArray());

            // These sections come from the caller's summary, because their Is…External flags are
            // false. Each one replaces any section of the same name in the tool's output.
            AddElement(diffSummary, diffSsSummary, "mappedNetworkDrives");
            AddElement(diffSummary, diffSsSummary, "networkConnectionsAndAdapters");
            AddElement(diffSummary, diffSsSummary, "env_vars");
            AddElement(diffSummary, diffSsSummary, "printers");
            AddElement(diffSummary, diffSsSummary, "services");

            // Hide link files.
            diffSsSummary.Root.Descendants("file").Where(
            file =>
            {
                var si = file.Attribute("si");
                var fileName = file.Attribute("name");
                // Marks files whose si is not "1" and whose lowercased name contains ".lnk" after
                // the first character, not only as the extension. Example: "Start.LNK" gives index
                // 5 and is marked.
                return si != null && si.Value.CompareTo("1") != 0 && fileName != null && fileName.Value.ToLower().IndexOf(".lnk") > 0;
            }
            ).ForEach(
            file =>
            {
                file.SetAttributeValue("type", "lnk");
            }
            );

            // Hide ini-links and appended files.
            diffSsSummary.Root.Descendants("file").Where(
            file =>
            {
                XAttribute siAttrib = file.Attribute("si");
                // Only si "2" files with no type yet are checked, so files already marked lnk
                // above are skipped.
                return siAttrib != null && siAttrib.Value.CompareTo("2") == 0 && file.Attribute("type") == null;
            }
            ).ForEach(
            file =>
            {
                // A file element without a name attribute is left unchanged.
                ZlpFileInfo zfile = file.Attribute("name") == null ? null : new ZlpFileInfo(file.Attribute("name").Value);
                if (zfile != null)
                {
                    // The ini rule is tested before the appended rule, so the first match decides
                    // the type.
                    if (SnapshotConfiguration.CheckFileRegExp("ini", zfile.Name, zfile.Extension))
                    {
                        file.SetAttributeValue("type", "ini");
                    }
                    else if (SnapshotConfiguration.CheckFileRegExp("appended", zfile.Name, zfile.Extension))
                    {
                        file.SetAttributeValue("type", "app");
                    }
                }
            }
            );

            // Keeps the caller's XML declaration on the document that replaces it.
            diffSsSummary.Declaration = diffSummary.Declaration;
            diffSummary = diffSsSummary;
            // Deleted only after a successful merge; if parsing throws, the diff file stays in
            // place.
            ZlpIOHelper.DeleteFile(diffSsPath);
        }

        public void Reset()
        {
            string file = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, ToolFailureFileName);
            if (ZlpIOHelper.FileExists(file)) ZlpIOHelper.DeleteFile(file);
        }

        /// <summary>
        /// Example: "C:\snaps" with id 1 gives "C:\snaps\ssMake_snapshot1.snap". This name is the
        /// merged header file that IsSnapshotCreated, Compare and CleanUp look for.
        /// </summary>
        internal String CreateSnapshotName(String snapshotDirPath, int snapshotId)
        {
            if (!snapshotDirPath.EndsWith("\\"))
            {
                snapshotDirPath += "\\";
            }
            return snapshotDirPath + "ssMake_snapshot" + snapshotId.ToString() + ".snap";
        }

        private String CreatePartSnapshotName(String snapshotDirPath, String resourceName, int snapshotId)
        {
            if (!snapshotDirPath.EndsWith("\\"))
            {
                snapshotDirPath += "\\";
            }
            // Path separators, dots and colons become underscores. Example: "C:\" with id 2 gives
            // "C__2.snap", and "HKLM\Software" with id 1 gives "HKLM_Software1.snap".
            resourceName = resourceName.Replace('\\', '_').Replace('.', '_').Replace(':', '_');
            return snapshotDirPath + resourceName + snapshotId.ToString(CultureInfo.InvariantCulture) + ".snap";
        }

        private static String CreateDiffFileName(String snapshotDirPath)
        {
            if (!(snapshotDirPath.EndsWith("\\")))
            {
                snapshotDirPath += "\\";
            }
            // A fixed name, so each folder holds at most one diff at a time.
            return snapshotDirPath + "ssCompare_diff.mgp";
        }

        internal String CreateAuxFolderName(String snapshotDirPath)
        {
            if (!snapshotDirPath.EndsWith("\\"))
            {
                snapshotDirPath += "\\";
            }
            // Receives files copied by ssMake, and is used only for snapshot 1 with copying on.
            return snapshotDirPath + "txt_files";
        }

        /// <summary>
        /// Appends one UTF-16 text file to another. Both readers detect and skip the byte-order
        /// mark, so the appended file's mark is not copied into the middle of the base file.
        /// </summary>
        private static void AppendFile(string baseFile, string appendedFile)
        {
            const int BufferSize = 65536;
            // Paths of 250 characters or more take the second branch, which opens files through
            // ZlpIOHelper handles instead of the standard path-based streams.
            if (baseFile.Length < 250 && appendedFile.Length < 250)
            {
                char[] buffer = new char[BufferSize];
                // In append mode the writer is positioned at the end of the file, so it writes no
                // new byte-order mark into a non-empty base file.
                using (StreamWriter outFile = new StreamWriter(baseFile, true, Encoding.Unicode))
                {
                    using (StreamReader inFile = new StreamReader(appendedFile, Encoding.Unicode, true))
                    {
                        while (!inFile.EndOfStream)
                        {
                            // Read returns up to BufferSize characters, and only readCount of them
                            // are written, so the last short block is copied exactly.
                            int readCount = inFile.Read(buffer, 0, BufferSize);
                            outFile.Write(buffer, 0, readCount);
                        }
                        inFile.Close();
                    }
                    outFile.Close();
                }
            }
            else
            {
                // Example: "x.snap" gets the temporary copy "x.snaptmp" in the same folder.
                string tempFileName = baseFile + "tmp";

                char[] buffer = new char[BufferSize];

                // CreateAlways truncates any temporary file left over from an earlier run.
                var tempFileHndl = ZlpIOHelper.CreateFileHandle(tempFileName, Native.CreationDisposition.CreateAlways,
                    Native.FileAccess.GenericRead | Native.FileAccess.GenericWrite,
                    Native.FileShare.Read);

                var baseFileHndl = ZlpIOHelper.CreateFileHandle(baseFile, Native.CreationDisposition.OpenExisting,
                    Native.FileAccess.GenericRead | Native.FileAccess.GenericWrite,
                    Native.FileShare.Read);

                var appendedFileHndl = ZlpIOHelper.CreateFileHandle(appendedFile, Native.CreationDisposition.OpenExisting,
                    Native.FileAccess.GenericRead,
                    Native.FileShare.Read);

                FileStream tempFile = new FileStream(tempFileHndl, FileAccess.ReadWrite);
                FileStream baseFileBs = new FileStream(baseFileHndl, FileAccess.Read);
                FileStream appendedFileBs = new FileStream(appendedFileHndl, FileAccess.Read);

                // The base content is copied first and the appended content second, into a fresh
                // stream that starts with one byte-order mark.
                using (StreamWriter outFile = new StreamWriter(tempFile, Encoding.Unicode))
                {
                    using (StreamReader inFileBase = new StreamReader(baseFileBs, Encoding.Unicode, true))
                    {
                        while (!inFileBase.EndOfStream)
                        {
                            int readCount = inFileBase.Read(buffer, 0, BufferSize);
                            outFile.Write(buffer, 0, readCount);
                        }
                        inFileBase.Close();
                    }

                    using (StreamReader inFileAppend = new StreamReader(appendedFileBs, Encoding.Unicode, true))
                    {
                        while (!inFileAppend.EndOfStream)
                        {
                            int readCount = inFileAppend.Read(buffer, 0, BufferSize);
                            outFile.Write(buffer, 0, readCount);
                        }
                        inFileAppend.Close();
                    }
                    outFile.Close();
                }

                // The base file is deleted before the move because the move needs the target name
                // to be free.
                ZlpIOHelper.DeleteFile(baseFile);
                ZlpIOHelper.MoveFile(tempFileName, baseFile);
            }
        }

        /// <summary>
        /// Worker for local drives. Each pass picks the first selected drive that has not started
        /// and scans it on a separate thread while watching for deselection. The loop ends only
        /// when scanning is aborted or reported finished.
        /// </summary>
        private void ThreadFileSystem(Object threadContext)
        {
            do {

                // CreatePartialSnapshot moves the drive to ExecutionStarted, so a drive being
                // scanned is not picked again.
                SnapshotConfiguration.ScannedItem drive = SnapshotConfiguration.LocalDrives.FirstOrDefault(
                    item => item.IsSelected && item.State == SnapshotConfiguration.ScanState.NotStarted);

                lock (semaphor)
                {
                    // With nothing left to scan, the flag is cleared and the thread sleeps while
                    // still holding the lock. continue jumps to the loop condition, so abort or
                    // finish still ends the loop.
                    if (drive == null)
                    {
                        semaphor.FileSystemScan = false;
                        Thread.Sleep(200);
                        continue;
                    }
                    // Drive scans wait while a file-system permission scan is running, so the two
                    // never overlap.
                    if (semaphor.FileSystemPermissionScan)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    semaphor.FileSystemScan = true;
                }
                string snapshotName = String.Empty;

                // A separate thread lets this worker poll the drive's IsSelected every 200 ms.
                // CreatePartialSnapshot records the resulting path on the drive itself.
                Thread t = new Thread(() => CreatePartialSnapshot(SnapshotDirPath, drive.Name, SnapshotId, false, CopyFiles, out snapshotName, drive));
                t.Start();

                while (t.IsAlive)
                {
                    if (!drive.IsSelected)
                    {
                        // Resetting to NotStarted lets the drive be scanned again later, and its
                        // unfinished part is not merged. The scan thread kills its tool run itself,
                        // so it is waited for rather than aborted.
                        drive.State = SnapshotConfiguration.ScanState.NotStarted;
                        t.Join();
                        break;
                    }

                    Thread.Sleep(200);
                }
            } while (!SnapshotConfiguration.AbortSnapshoting && !SnapshotConfiguration.ProgressState.IsScanFinished);
            // Releases the matching wait in CreateMultiSnapshot.
            resetEvents[FileSystemIndex].Set();
        }

        /// <summary>
        /// Worker for registry roots. It follows the same pick, lock, scan and watch steps as
        /// ThreadFileSystem, using the registry flags of the semaphor.
        /// </summary>
        private void ThreadRegistry(Object threadContext)
        {
            do
            {
                SnapshotConfiguration.ScannedItem regRoot = SnapshotConfiguration.RegistryRoots.FirstOrDefault(
                    item => item.IsSelected && item.State == SnapshotConfiguration.ScanState.NotStarted);

                lock (semaphor)
                {
                    if (regRoot == null)
                    {
                        semaphor.RegistryScan = false;
                        Thread.Sleep(200);
                        continue;
                    }
                    // Registry scans wait while a registry permission scan runs.
                    if (semaphor.RegistryPermissionScan)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    semaphor.RegistryScan = true;
                }
                string snapshotName = String.Empty;

                Thread t = new Thread(() => CreatePartialSnapshot(SnapshotDirPath, regRoot.Name, SnapshotId, false, CopyFiles, out snapshotName, regRoot));
                t.Start();

                while (t.IsAlive)
                {
                    if (!regRoot.IsSelected)
                    {
                        // The root becomes eligible again, and its unfinished part is not merged.
                        regRoot.State = SnapshotConfiguration.ScanState.NotStarted;
                        t.Join();
                        break;
                    }

                    Thread.Sleep(200);
                }
            } while (!SnapshotConfiguration.AbortSnapshoting && !SnapshotConfiguration.ProgressState.IsScanFinished);
            // Releases the registry wait in CreateMultiSnapshot.
            resetEvents[RegistryIndex].Set();
        }

        /// <summary>
        /// Runs ssMake for one resource and polls every 100 ms until it exits. It returns false
        /// with an empty snapName only when the tool is not configured or missing, and true
        /// otherwise, including on abort. With an item, the item goes to ExecutionStarted, then
        /// ScanFinished with its SnapshotPath, or back to NotStarted on cancel.
        /// </summary>
        private Boolean CreatePartialSnapshot(String snapshotDirPath, String resourceToScan, int snapshotId, Boolean header, Boolean copyFiles, out string snapName, SnapshotConfiguration.ScannedItem item = null)
        {
            Boolean abort = false;

            Logger.Log(LogLevel.INFO, "--->>>in CreatePartialSnapshot() procedure");
            Logger.Log(LogLevel.INFO, "------>>>snapshotDirPath = {0}", snapshotDirPath);

            // An uppercase GUID plus underscore, sent as the -cpfx prefix when files are copied.
            string prefix = Guid.NewGuid().ToString().ToUpperInvariant() + "_";

            if (string.IsNullOrEmpty(fullDir) || !ZlpIOHelper.FileExists(fullDir + "ssMake.exe"))
            {
                snapName = string.Empty;
                return false;
            }

            String logFileName;
            string processExe = fullDir + "ssMake.exe";
            String processArgs = BuildPartialSnapCommandLineArgs(snapshotDirPath, snapshotId, resourceToScan, prefix, header, copyFiles, out snapName, out logFileName);
           
            Process process = PrepareProcess(processExe, processArgs);
            Logger.Log(LogLevel.INFO, "--->>>in CreatePartialSnapshot() procedure after procces allocate");
            Logger.Log(LogLevel.INFO, "------>>>processExe = {0} processArgs = {1}", processExe, processArgs);

            Logger.Log(LogLevel.INFO, "--->>>in CreatePartialSnapshot() procedure before process.Start()");
            Logger.Log(LogLevel.INFO, "------>>>snapshotDirPath = {0} logFileName = {1}", snapshotDirPath, logFileName);
            if (item != null)
            {
                item.State = SnapshotConfiguration.ScanState.ExecutionStarted;
            }
            process.Start();

            bool running = true;

            while (running)
            {
                Thread.Sleep(100);
                if (item !=null)
                {
                    // Deselection or a global abort both cancel the run, and are checked only when
                    // an item is given.
                    if (!item.IsSelected || SnapshotConfiguration.AbortSnapshoting)
                    {
                        item.State = SnapshotConfiguration.ScanState.NotStarted;

                        if (!process.HasExited)
                        {
                            try
                            {
                                // Kill can throw Win32Exception, for example when the process ends
                                // at the same moment; this is logged and the method goes on.
                                process.Kill();
                            }
                            catch (Win32Exception)
                            {
                                Logger.Log(LogLevel.INFO, "--->>>in CreatePartialSnapshot() procedure process.Kill() was not succeeded");
                            }
                        }
                        // Waits at most 2 seconds for the killed process before treating the run
                        // as aborted.
                        process.WaitForExit(2000);
                        abort = true;
                        break;
                    }
                }
                if (process.HasExited)
                {
                    running = false;
                }
            }
            // The exit code is not examined, so any normal exit marks the item finished.
            if (!abort && item != null)
            {
                item.SnapshotPath = snapName;
                item.State = SnapshotConfiguration.ScanState.ScanFinished;
            }

            process.Close();

            Logger.Log(LogLevel.INFO, "--->>>in CreatePartialSnapshot() procedure after process.Start()");
            Logger.Log(LogLevel.INFO, "--->>>in CreatePartialSnapshot() procedure after process.WaitForExit()");
            return true;
        }

        /// <summary>
        /// Builds the ssMake arguments and returns the snapshot and log paths through out
        /// parameters. Header runs write the merged name, and part runs write a per-resource name.
        /// </summary>
        private string BuildPartialSnapCommandLineArgs(string snapshotDirPath, int snapshotId, string resourceToScan, string prefix, bool header, bool copyFiles, out string snapName, out string logFileName)
        {
            // Excludes the parent of the snapshot folder from scanning. Example: "D:\work\snap"
            // gives -excl "D:\work".
            string excludeGuestDrive = "-excl \"" + (new ZlpDirectoryInfo(snapshotDirPath)).Parent.FullName + "\"";


            if (header)
            {
                snapName = CreateSnapshotName(snapshotDirPath, snapshotId);
            }
            else
            {
                snapName = CreatePartSnapshotName(snapshotDirPath, resourceToScan, snapshotId);
            }
            // Example: "C__1.snap" logs to "C__1.log", which MergePartialSnapshots later deletes.
            logFileName = ZlpPathHelper.ChangeExtension(snapName, ".log");
            String configFile = SnapshotConfiguration.PerUserStorage + "\\snapshot.config";
            // Example part run: -longreg -snap "dir\C__1.snap" -sc "<storage>\snapshot.config" C:
            // -excl HKLM\COMPONENTS -excl HKLM\Schema -excl "parent" -noheader.
            String processArgs = string.Format("-longreg -snap \"{0}\" -sc \"{1}\" {2} {3} {4} {5}", snapName, configFile, resourceToScan, "-excl HKLM\\COMPONENTS -excl HKLM\\Schema", excludeGuestDrive, header ? "-header" : "-noheader");
            // logFileName comes from ChangeExtension on a non-empty name, so -l is added in
            // practice.
            if (!string.IsNullOrEmpty(logFileName))
            {
                processArgs += " -l \"" + logFileName + "\"";
            }
            // File copying applies only to the first snapshot, and the target folder is created
            // when it is missing.
            if ((snapshotId == 1) && copyFiles)
            {
                var folder = CreateAuxFolderName(snapshotDirPath);
                if (!ZlpIOHelper.DirectoryExists(folder))
                    ZlpIOHelper.CreateDirectory(folder);

                processArgs += " -c \"" + folder + "\"";
                processArgs += " -cpfx " + prefix;
            }
            return processArgs;
        }

        /// <summary>
        /// Sets up a hidden process without the shell, with its working directory set to the
        /// executable's folder so relative paths resolve there. The caller starts it.
        /// </summary>
        private static Process PrepareProcess(string processExe, string processArgs)
        {
            Process process = new Process();
            process.StartInfo.FileName = processExe;
            process.StartInfo.Arguments = processArgs;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.WorkingDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(processExe);

            return process;
        }

        /// <summary>
        /// Puts the source's named section into the target root, replacing a section of the same
        /// name. If the source lacks it, the target is untouched. Adding an element that already
        /// has a parent copies it in LINQ to XML, so the source keeps its element.
        /// </summary>
        internal static void AddElement(XDocument from, XDocument to, string elementName)
        {
            XElement el = from.Root.Element(elementName);
            if (el == null)
            {
                return;
            }

            XElement existingElement = to.Root.Element(elementName);
            if (existingElement != null)
            {
                existingElement.Remove();
            }
            to.Root.Add(el);
        }

    }
}
