/*
 * Runs either a snapshot comparison or a CME creation as a background job, and builds an XML
 * difference between two snapshots. The static entry points create a worker bound to the shared
 * input, store it on that input and start it. The comparison job unpacks the archives on a helper
 * thread while polling for cancellation, then hands off to the diff generator, and always tries to
 * delete its temp folders afterwards; the completion handler then reports the outcome to the
 * input's watcher. The static Compare methods edit the second snapshot's XML in place. They match
 * children by their "id" attribute, mark added and changed nodes, insert attribute-only copies of
 * nodes missing from the second snapshot, and prune unchanged leaves and empty containers, so what
 * remains of each section is its difference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.Comparers;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using BusinessLayer.Utils;
using BusinessLayer.Snapshots.Snapshots.Attributes;
using ZetaLongPaths;

using PACE.Common.Logging;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Creates difference between snapshots
    /// </summary>
    public class SnapshotComparer : BackgroundWorker
    {
        /// <summary>
        /// Shared by both handler pairs; it supplies paths, the watcher and the worker whose
        /// CancellationPending the handlers poll.
        /// </summary>
        private readonly CompareSnapShotsInput input;
        /// <summary>
        /// Signature of the leaf comparison that CompareContainers runs on every pair of containers
        /// matched by id.
        /// </summary>
        public delegate void CompareLeavesFunction(XElement first, XElement second);
        /// <summary>
        /// Private, so instances come only from the two static entry points. forCme picks which
        /// DoWork/RunWorkerCompleted pair is attached, and only one pair is ever attached.
        /// WorkerSupportsCancellation must be true, or BackgroundWorker.CancelAsync throws instead
        /// of raising CancellationPending.
        /// </summary>
        SnapshotComparer(CompareSnapShotsInput input, bool forCme)
        {
            this.input = input;
            WorkerSupportsCancellation = true;
            if (forCme)
            {
                DoWork += BackgroundWorkerCmeDoWork;
                RunWorkerCompleted += BackgroundWorkerCmeRunWorkerCompleted;
            }
            else
            {
                DoWork += BackgroundWorkerDoWork;
                RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
            }
        }
        /// <summary>
        /// The worker is stored on input before RunWorkerAsync because DoWork reads
        /// input.BackgroundWorker.CancellationPending. A failure to construct or start is only
        /// logged, so in that case the watcher gets no call at all.
        /// </summary>
        public static void CompareShapshots(CompareSnapShotsInput input)
        {
            try
            {
                input.BackgroundWorker = new SnapshotComparer(input, false);
                input.BackgroundWorker.RunWorkerAsync(input);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message, ex);
            }
            
        }
        /// <summary>
        /// Same start-up as CompareShapshots, but it attaches the CME handlers.
        /// </summary>
        public static void CmeCreation(CompareSnapShotsInput input)
        {
            try
            {
                input.BackgroundWorker = new SnapshotComparer(input, true);
                input.BackgroundWorker.RunWorkerAsync(input);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message, ex);
            }
        }
        /// <summary>
        /// Cancel and error both clean up the snapshot folder and the external tool's data unless
        /// GeneralConfiguration.IsSysTracer is set. Only a run that was neither cancelled nor
        /// faulted reports DiffFileCreated, with the path that DoWork stored.
        /// </summary>
        void BackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                if (!GeneralConfiguration.IsSysTracer)
                {
                    SnapshotHelper.CleanUp(input.SnapShotFolder, 0);
                    ExternalSnapshotTool.Current.CleanUp(input.SnapShotFolder, 0);
                }

                if (e.Cancelled)
                    input.Watcher.ProcessCanceled();
                else
                {
                    input.Watcher.ProcessError(e.Error);
                }
            }
            else
            {
                input.Watcher.DiffFileCreated(input.DiffFilePath);
            }
        }
        /// <summary>
        /// Unpacks both snapshots, builds the diff file and stores its final path on the input.
        /// Temp folders are deleted in all cases. Exceptions are logged and rethrown, so the
        /// completion handler reports them as an error.
        /// </summary>
        void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (input != null)
                {
                    
                        // path is read before generation because GenerateDiffFile takes it by ref
                        // and may replace it; the final value is written back to
                        // input.DiffFilePath.
                        input.Watcher.CompareStarted(input.BackgroundWorker);
                        string path = input.DiffFilePath;

                    // Stays OK unless an unpack fails. A second failure overwrites the first, so
                    // when both archives fail the value is Snapshot2Failed. The value is passed on
                    // to the generator, not treated as an error here.
                    SnapshotUnpackResult unzippingError = SnapshotUnpackResult.OK;

                    // Unpacking runs on its own thread so that this loop can keep checking for
                    // cancellation while 7-Zip works.
                    Thread unzipping = new Thread(() =>
                        {
                        // Without SnapShotFolder2, both archives sit inside SnapShotFolder as
                        // snapshot1.mgsn and snapshot2.mgsn and are unpacked into the same
                        // TempSnapshotFolder. With it, SnapShotFolder is itself the first archive.
                        if (SevenZip.UnZip(input.SnapShotFolder2 == null ? input.SnapShotFolder + "\\snapshot1.mgsn" : input.SnapShotFolder, input.TempSnapshotFolder) != SevenZip.SevenZipErrCodes.OK)
                        {
                            unzippingError = SnapshotUnpackResult.Snapshot1Failed;
                        }
                        // The second archive is SnapShotFolder2 unpacked into TempSnapshotFolder2
                        // when that path is set, otherwise snapshot2.mgsn in SnapShotFolder
                        // unpacked into TempSnapshotFolder.
                        if (SevenZip.UnZip(input.SnapShotFolder2 ?? (input.SnapShotFolder + "\\snapshot2.mgsn"), input.SnapShotFolder2 != null ? input.TempSnapshotFolder2 : input.TempSnapshotFolder) != SevenZip.SevenZipErrCodes.OK)
                        {
                            unzippingError = SnapshotUnpackResult.Snapshot2Failed; 
                        }
                    });
                    unzipping.Start();
                    // Polls once per second, so a cancel request or the global
                    // SnapshotConfiguration.AbortSnapshoting flag takes effect up to a second
                    // late.
                    while (unzipping.IsAlive)
                    {
                        if (input.BackgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                        {
                            // Join waits for the aborted thread to end before the temp folders are
                            // deleted. Returning with e.Cancel set still runs the finally block.
                            unzipping.Abort();
                            unzipping.Join();
                            e.Cancel = true;
                            
                            return;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    // Generation starts only after both unpacks have finished, whatever their
                    // result.
                    var xmlGenerator = new SnapshotDiffGenerator(input);
                    xmlGenerator.GenerateDiffFile(ref path, unzippingError);
                    input.DiffFilePath = path;

                    // A cancel that arrives during generation still marks the run as cancelled, so
                    // the completion handler cleans up and reports a cancel instead of the diff
                    // file.
                    if (input.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message, ex);
                throw;
            }
            finally
            {
                // Runs on success, cancel and error. DeleteTempFolder swallows its own exceptions,
                // so the original exception still reaches the completion handler.
                DeleteTempFolder();
            }
        }
        /// <summary>
        /// The CME path cleans up on cancel or error and tells the watcher which of the two
        /// happened. Success produces no watcher call.
        /// </summary>
        void BackgroundWorkerCmeRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                // Unlike the comparison path, cleanup here does not depend on
                // GeneralConfiguration.IsSysTracer.
                SnapshotHelper.CleanUp(input.SnapShotFolder, 0);
                ExternalSnapshotTool.Current.CleanUp(input.SnapShotFolder, 0);
                if (e.Cancelled)
                    input.Watcher.ProcessCanceled();
                else
                    input.Watcher.ProcessError(e.Error);
            }
        }
        /// <summary>
        /// Exceptions here are logged and rethrown, so an error reaches the completion handler
        /// as Error.
        /// </summary>
        void BackgroundWorkerCmeDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (input != null)
                {
                    // Called without the worker argument that the comparison path passes.
                    input.Watcher.CompareStarted();
                    // Gets the worker as its last argument. After it returns, a pending cancel
                    // becomes a cancelled result and the completion log line is skipped.
                    MachineHelper.CmeCreate(input.SnapShotFolder, input.CmePath, input.BackgroundWorker);

                    if (input.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    Logger.Log(LogLevel.Info, "\n" + Messages.GetText("COMPLETED_OK"));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Compares the sections in a fixed order and skips any section that the current external
        /// snapshot tool handles. Cancellation is checked after every section, including skipped
        /// ones, and returning early leaves diffFile with the sections added so far. Each Compare
        /// call edits and returns snapshot2's section element. Because that element still has a
        /// parent, XContainer.Add puts a copy into diffFile.Root, and a null result adds nothing.
        /// </summary>
        public static void CompareGenratorSnapshots(XDocument snapshot1, XDocument snapshot2, XDocument diffFile, BackgroundWorker bw)
        {
            if (!ExternalSnapshotTool.Current.IsLoaclFilesSnapshotExternal)
            {
                Logger.Log(LogLevel.Info, Messages.GetText("COMPARING_DIR_FILES"));
                diffFile.Root.Add(CompareLocalDrives(snapshot1.Root, snapshot2.Root));
            }

            if (bw.CancellationPending)
                return;

            if (!ExternalSnapshotTool.Current.IsNetworkFilesSnapshotExternal)
            {
                Logger.Log(LogLevel.Info, Messages.GetText("COMPARING_NET_DRIVES"));
                diffFile.Root.Add(CompareMappedNetworkDrives(snapshot1.Root, snapshot2.Root));
            }

            if (bw.CancellationPending)
                return;

            if (!ExternalSnapshotTool.Current.IsEnvVarsSnapshotExternal)
            {
                Logger.Log(LogLevel.Info, Messages.GetText("COMPARING_ENVS"));
                diffFile.Root.Add(CompareEnvVars(snapshot1.Root, snapshot2.Root));
            }

            if (bw.CancellationPending)
                return;

            if (!ExternalSnapshotTool.Current.IsServicesSnapshotExternal)
            {
                Logger.Log(LogLevel.Info, Messages.GetText("COMPARING_SERVICES"));
                diffFile.Root.Add(CompareServices(snapshot1.Root, snapshot2.Root));
            }

            if (bw.CancellationPending)
                return;

            if (!ExternalSnapshotTool.Current.IsPrintersSnapshotExternal)
            {
                Logger.Log(LogLevel.Info, Messages.GetText("COMPARING_PRINTERS"));
                diffFile.Root.Add(ComparePrinters(snapshot1.Root, snapshot2.Root));
            }

            if (bw.CancellationPending)
                return;

            if (!ExternalSnapshotTool.Current.IsNetworkAdaptersSnapshotExternal)
            {
                Logger.Log(LogLevel.Info, Messages.GetText("COMPARING_NET_CONNS"));
                diffFile.Root.Add(CompareNetworkConnectionsAndAdapters(snapshot1.Root, snapshot2.Root));
            }

            if (bw.CancellationPending)
                return;

            if (!ExternalSnapshotTool.Current.IsRegistrySnaphotExternal)
            {
                Logger.Log(LogLevel.Info, Messages.GetText("COMPARING_REGISTRY"));
                diffFile.Root.Add(CompareRegistries(snapshot1.Root, snapshot2.Root));
            }
        }

        /// <summary>
        /// Recursive two-pass match by "id". Example: first has dir A and B, second has B and C. C
        /// only gets the InclAttribute marker; B gets the marker plus si=3 and is remembered. In
        /// the loop, A is missing from second, so an attribute-only copy of A with the marker is
        /// appended to second. B's leaves are compared and B is recursed into. Every container on
        /// both sides needs an "id" attribute, otherwise .Value is read on null.
        /// </summary>
        public static void CompareContainers(XContainer first, XElement second, string containerNodeName, CompareLeavesFunction compareLeaves)
        {
            // The set holds containers of second that have a match in first. XElement does not
            // override Equals, so lookups in it are by reference.
            var notInsertedContainers = new HashSet<XElement>();
            second.Elements(containerNodeName).ForEach(element =>
            {
                if (first.Elements(containerNodeName).FirstOrDefault(xElement => xElement.Attribute("id").Value == element.Attribute("id").Value) == null)
                {
                    element.Add(new InclAttribute());
                }
                else
                {
                    element.Add(new InclAttribute());
                    element.SetAttributeValue("si", "3");
                    notInsertedContainers.Add(element);
                }
            });
            // Iterates first rather than second, so the elements this loop appends to or removes
            // from second do not disturb the enumeration.
            foreach (XElement container in first.Elements(containerNodeName))
            {                
                XElement sameContainer = notInsertedContainers.FirstOrDefault(element => element.Attribute("id").Value == container.Attribute("id").Value);

                bool foundInSecondXmlFile = (sameContainer != null);
                if (foundInSecondXmlFile)
                {
                    compareLeaves(container, sameContainer);
                    CompareContainers(container, sameContainer, containerNodeName, compareLeaves);
                }
                else
                {
                    // Only attributes are copied, so a container that exists only in first appears
                    // in the diff without its children.
                    XElement containerToInsert = new XElement(containerNodeName);
                    containerToInsert.Add(container.Attributes().ToArray());
                    containerToInsert.Add(new InclAttribute());
                    second.Add(containerToInsert);
                }
            }

            // A container left with no child elements after its leaves and sub-containers were
            // pruned has no differences and is removed from its parent. XNode.Remove throws when
            // there is no parent, and that case is only logged.
            if (!second.HasElements)
            {
                try
                {
                    second.Remove();
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, string.Format("{0}: {1}", ex.Message, ex.StackTrace), ex);
                }
            }
        }

        /// <summary>
        /// Returns early if either side is null, for example a section or env var scope missing
        /// from one snapshot. Surviving leaves in second end up marked as added, changed or
        /// deleted, and unchanged ones are removed. Leaves are matched by "id" with a linear search
        /// per leaf.
        /// </summary>
        public static void CompareLeaves(XContainer first, XContainer second, string leafNodeName, IEqualityComparer<XElement> comparer)
        {
            try
            {
                var notInsertedLeaves = new HashSet<XElement>();
                if (first == null || second == null)
                {
                    return;
                }

                // First pass: a leaf only in second gets the marker straight away. Matched leaves
                // get no marker yet, so the second pass can add it once, only if they differ.
                second.Elements(leafNodeName).ForEach(element =>
                {
                    if (first.Elements(leafNodeName).FirstOrDefault(xElement => xElement.Attribute("id").Value == element.Attribute("id").Value) == null)
                    {
                        element.Add(new InclAttribute());
                    }
                    else
                    {
                        notInsertedLeaves.Add(element);
                    }
                });
                foreach (var leaf in first.Elements(leafNodeName))
                {
                    var sameLeaf = notInsertedLeaves.FirstOrDefault(element => element.Attribute("id").Value == leaf.Attribute("id").Value);
                    var foundInSecondXmlFile = sameLeaf != null;
                    if (foundInSecondXmlFile)
                    {
                        // The caller's comparer decides what counts as changed for this leaf type.
                        // Equal leaves are removed from second below.
                        bool comparisonResult = comparer.Equals(leaf, sameLeaf);
                        if (!comparisonResult)
                        {
                            // si=3 marks a changed leaf; for env vars it may be raised to 4
                            // further down.
                            sameLeaf.SetAttributeValue("si", "3");
                            sameLeaf.Add(new InclAttribute());
                            // For files, the old cp, md and size values are kept as cp1, md1 and
                            // size1 next to the new ones, each only if first has that attribute.
                            if (leafNodeName.CompareTo("file") == 0)
                            {
                                if (leaf.Attribute("cp") != null)
                                {
                                    sameLeaf.SetAttributeValue("cp1", leaf.Attribute("cp").Value);
                                }
                                if (leaf.Attribute("md") != null)
                                {
                                    sameLeaf.SetAttributeValue("md1", leaf.Attribute("md").Value);
                                }
                                if (leaf.Attribute("size") != null)
                                {
                                    sameLeaf.SetAttributeValue("size1", leaf.Attribute("size").Value);
                                }
                            }

                            // The first snapshot's service must have pathName, startMode and
                            // startName; a missing one throws, and the outer catch logs and
                            // rethrows.
                            if (leafNodeName.CompareTo("service") == 0)
                            {
                                sameLeaf.SetAttributeValue("PathName1", leaf.Attribute("pathName").Value);
                                sameLeaf.SetAttributeValue("StartMode1", leaf.Attribute("startMode").Value);
                                sameLeaf.SetAttributeValue("StartName1", leaf.Attribute("startName").Value);
                            }
                            // Builds a compact text diff of the variable's first "case" child.
                            // Example: old "C:\a", new "C:\a;C:\b" gives "[~];C:\b". New
                            // "C:\b;C:\a" gives "C:\b;;[~]". If the old text sits in the middle,
                            // or is not contained at all, no diff node is added.
                            if (leafNodeName == "var")
                            {
                                string origCase = string.Empty;
                                string newCase = string.Empty;
                                string diffValue = string.Empty;

                                if (leaf.HasElements)
                                {
                                    var caseOrig = leaf.Elements("case").FirstOrDefault();
                                    if (caseOrig != null)
                                    {
                                        origCase = caseOrig.Value.Trim().Replace("<![CDATA[", string.Empty)
                                                          .Replace("]]>", string.Empty);
                                        // caseOrig still belongs to the first document, so Add
                                        // appends a copy after any case children that sameLeaf
                                        // already has.
                                        sameLeaf.Add(caseOrig);
                                    }
                                }
                               
                                // If sameLeaf had no case child of its own, the first one found is
                                // the copy just added. newCase then equals origCase, and the diff
                                // becomes just "[~]".
                                if (sameLeaf.HasElements)
                                {
                                    var caseDiff =
                                        sameLeaf.Elements("case").FirstOrDefault();

                                    if (caseDiff != null)
                                    {
                                        newCase = caseDiff.Value.Trim().Replace("<![CDATA[",string.Empty)
                                                          .Replace("]]>", string.Empty);
                                    }
                                }

                                // string.Replace removes every occurrence of the old text, not
                                // only the prefix or suffix that matched.
                                if (!string.IsNullOrEmpty(origCase) && newCase.Contains(origCase))
                                {
                                    if (newCase.StartsWith(origCase))
                                    {
                                        diffValue = "[~]" +
                                                    newCase.Replace(origCase, string.Empty);
                                    }
                                    else if (newCase.EndsWith(origCase))
                                    {
                                        diffValue = newCase.Replace(origCase, string.Empty) + ";" +
                                                    "[~]";
                                    }
                                }

                                if (!string.IsNullOrEmpty(diffValue))
                                {
                                    // Raises the leaf from si=3 to si=4 and appends the diff as a
                                    // CDATA "case" child.
                                    sameLeaf.SetAttributeValue("si", "4");
                                    XElement diffCaseNode = new XElement("case",new XAttribute("si", 4),new XCData(diffValue));
                                    sameLeaf.Add(diffCaseNode);
                                }
                            }
                            // For registry values, the old text is attached as an "origin" child,
                            // and the enc=1 flag is carried over when the old value had it.
                            if (leafNodeName.Equals("value", StringComparison.InvariantCulture))
                            {
                                XAttribute encodeAttribute = leaf.Attribute("enc");
                                var encoded = (encodeAttribute != null && encodeAttribute.Value.Equals(
                                        "1", StringComparison.InvariantCulture));
                                string originValue = leaf.Value;
                                var originValueNode = new XElement("origin", originValue);
                                if (encoded)
                                {
                                    originValueNode.SetAttributeValue("enc",
                                                                      1);
                                }
                                sameLeaf.Add(originValueNode);
                            }
                        }
                        else
                        {
                            // An unchanged leaf is dropped from second, so only differences
                            // remain.
                            try
                            {
                                sameLeaf.Remove();
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(LogLevel.Error, string.Format("{0}: {1}", ex.Message, ex.StackTrace), ex);
                            }
                        }
                    }
                    else
                    {
                        // A leaf only in first was deleted. An attribute-only copy is appended to
                        // second, and the marker is added only if the copied attributes do not
                        // already include "incl".
                        XElement leafToInsert = new XElement(leafNodeName);
                        leafToInsert.Add(leaf.Attributes().ToArray());
                        if (leafToInsert.Attribute("incl") == null)
                        {
                            leafToInsert.Add(new InclAttribute());
                        }
                        var origValue = leaf.Elements("case").FirstOrDefault();
                        if (origValue != null)
                        {
                            // This writes si=1 onto the case element inside the first document;
                            // Add then appends a copy of it.
                            origValue.SetAttributeValue("si", "1");
                            leafToInsert.Add(origValue);
                        }
                        second.Add(leafToInsert);
                    }
                }
            }
            catch (Exception ex)
            {
                // Both arguments are non-null here, since the null check returns before anything
                // can throw. The log holds both containers in full before rethrowing.
                Logger.Log(LogLevel.Error, string.Format("CompareLeaves failed: leafNodeName - <{0}>, fisrt - <{1}>, second - <{2}>", leafNodeName, first.ToString(SaveOptions.DisableFormatting), second.ToString(SaveOptions.DisableFormatting)),
                                      ex);
                throw;
            }
        }

        /// <summary>
        /// Directories are matched recursively, and files are compared inside each matched
        /// directory. The second call covers files sitting directly under "localdrives", which
        /// CompareContainers never visits.
        /// </summary>
        public static XContainer CompareLocalDrives(XContainer first, XContainer second)
        {
            var drivesFirst = first.Element("localdrives");
            var drivesSecond = second.Element("localdrives");

            CompareContainers(drivesFirst, drivesSecond, "dir", (x, y) => CompareLeaves(x, y, "file", new FileNodeComparer()));
            CompareLeaves(drivesFirst, drivesSecond, "file", new FileNodeComparer());


            return drivesSecond;
        }
        /// <summary>
        /// Mapped drives are a flat list, so only leaves are compared.
        /// </summary>
        public static XContainer CompareMappedNetworkDrives(XContainer first, XContainer second)
        {
            var drivesFirst = first.Element("mappedNetworkDrives");
            var drivesSecond = second.Element("mappedNetworkDrives");

            CompareLeaves(drivesFirst, drivesSecond, "drive", new MappedNetworkDriveNodeComparer());
            

            return drivesSecond;
        }
        /// <summary>
        /// Machine and user variables are compared separately, only when both snapshots have
        /// "env_vars". Otherwise the method returns second's section or null unchanged.
        /// </summary>
        public static XContainer CompareEnvVars(XContainer first, XContainer second)
        {
            var envVarsFirst = first.Element("env_vars");
            var envVarsSecond = second.Element("env_vars");
            
            if (envVarsFirst != null && envVarsSecond != null)
            {
                CompareLeaves(envVarsFirst.Element("machine"), envVarsSecond.Element("machine"), "var", new EnvVarNodeComparer());
                CompareLeaves(envVarsFirst.Element("user"), envVarsSecond.Element("user"), "var", new EnvVarNodeComparer());
            }

            return envVarsSecond;
        }
        /// <summary>
        /// Services are a flat list of leaves; CompareLeaves copies their old settings onto changed
        /// entries.
        /// </summary>
        public static XContainer CompareServices(XContainer first, XContainer second)
        {
            var servicesFirst = first.Element("services");
            var servicesSecond = second.Element("services");
            CompareLeaves(servicesFirst, servicesSecond, "service", new ServiceNodeComparer());
            return servicesSecond;
        }
        /// <summary>
        /// Printers and printer drivers are separate leaf types in the same section, each compared
        /// with its own comparer.
        /// </summary>
        public static XContainer ComparePrinters(XContainer first, XContainer second)
        {
            var printersFirst = first.Element("printers");
            var printersSecond = second.Element("printers");
            CompareLeaves(printersFirst, printersSecond, "printer", new PrinterNodeComparer());
            CompareLeaves(printersFirst, printersSecond, "printer_driver", new PrinterDriverNodeComparer());
            return printersSecond;
        }
        /// <summary>
        /// Connections and adapters share one section but are matched and compared as separate leaf
        /// types.
        /// </summary>
        public static XContainer CompareNetworkConnectionsAndAdapters(XContainer first, XContainer second)
        {
            var netConnectionsAndAdaptersFirst = first.Element("networkConnectionsAndAdapters");
            var netConnectionsAndAdaptersSecond = second.Element("networkConnectionsAndAdapters");
            CompareLeaves(netConnectionsAndAdaptersFirst, netConnectionsAndAdaptersSecond, "netConnection", new NetworkConnectionNodeComparer());
            CompareLeaves(netConnectionsAndAdaptersFirst, netConnectionsAndAdaptersSecond, "netAdapter", new NetworkAdapterNodeComparer());
            return netConnectionsAndAdaptersSecond;
        }
        /// <summary>
        /// Same shape as CompareLocalDrives: keys are containers matched recursively, and values
        /// are leaves inside them and directly under "registry".
        /// </summary>
        public static XContainer CompareRegistries(XContainer first, XContainer second)
        {
            var regFirst = first.Element("registry");
            var regSecond = second.Element("registry");

            CompareContainers(regFirst, regSecond, "key", (x, y) => CompareLeaves(x, y, "value", new RegistryNodeComparer()));
            CompareLeaves(regFirst, regSecond, "value", new RegistryNodeComparer());
            return regSecond;
        }
        /// <summary>
        /// Replaces the id digit at the end of each file name with the given snapshot id
        /// </summary>
        /// <param name="folderPath">Zeta folder path where should change file names</param>
        public static void ActualizeSnapshotFileNames(string folderPath, int snapshotId)
        {
            // Only top-level files are renamed, and a missing or empty folder is left as is.
            if (!ZlpIOHelper.DirectoryExists(folderPath))
            {
                return;
            }
            int snapshotDbId;
            var filesInfo = ZlpIOHelper.GetFiles(folderPath, "*.*");
            if (filesInfo.Length == 0)
            {
                return;
            }
            foreach (var fileInfo in filesInfo)
            {
                var fileName = ZlpPathHelper.GetFileNameWithoutExtension(fileInfo.FullName);
                var fileExtension = ZlpPathHelper.GetExtension(fileInfo.FullName);
                // Only the last character is replaced. For example, snapshot1.mgsn with id 7
                // becomes snapshot7.mgsn, and with id 12 it becomes snapshot12.mgsn. Names that do
                // not end in a digit are skipped.
                var fileNameLastChar = fileName[fileName.Length - 1];
                if (int.TryParse(fileNameLastChar.ToString(CultureInfo.InvariantCulture), out snapshotDbId))
                {
                    fileName = fileName.Substring(0, fileName.Length - 1) + snapshotId.ToString(CultureInfo.InvariantCulture);
                    var newFilePath = ZlpPathHelper.Combine(folderPath, (fileName + fileExtension));
                    ZlpIOHelper.MoveFile(fileInfo.FullName,newFilePath);
                }
            }
        }
        /// <summary>
        /// Deletes both temp unpack folders. One try covers both, so a failure on the first folder
        /// also skips the second. Failures are logged at Info and never rethrown.
        /// </summary>
        void DeleteTempFolder()
        {
            try
            {
                if (ZlpIOHelper.DirectoryExists(input.TempSnapshotFolder))
                {
                    ZlpDirectoryInfo folder = new ZlpDirectoryInfo(input.TempSnapshotFolder);

                    foreach (var subFolder in folder.GetDirectories())
                    {
                        foreach (var file in subFolder.GetFiles())
                        {
                            // Attributes are reset to Normal so that read-only files in each
                            // subfolder can be deleted; the recursive Delete then removes
                            // everything else.
                            file.Attributes = ZetaLongPaths.Native.FileAttributes.Normal;
                            file.Delete();
                        }
                        subFolder.Delete(true);
                    }
                    folder.Delete(true);
                }

                if (ZlpIOHelper.DirectoryExists(input.TempSnapshotFolder2))
                {
                    ZlpDirectoryInfo folder = new ZlpDirectoryInfo(input.TempSnapshotFolder2);

                    foreach (var subFolder in folder.GetDirectories())
                    {
                        foreach (var file in subFolder.GetFiles())
                        {
                            file.Attributes = ZetaLongPaths.Native.FileAttributes.Normal;
                            file.Delete();
                        }
                        subFolder.Delete(true);
                    }
                    folder.Delete(true);
                }
            }
            catch
            {
                Logger.Log(LogLevel.Info, "Can't delete snapshots folders after comparation");
            }
        }
    }
}
